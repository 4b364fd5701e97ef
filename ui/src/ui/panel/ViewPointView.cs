/*
 * Unity component for one row of the view-point list, driven by ViewPointModel. Refresh maps the
 * model's name, home flag and visual-state flags onto the row's button states, borders and icons.
 * Awake turns clicks, title focus loss and delete-icon clicks into the OnClicked, OnChangeTitle
 * and OnSelectToDelete events. Rows are reused, so Reset returns an instance to a neutral look and
 * drops all subscribers before the model wires its own.
 */
using System;
using System.Collections;
using ui.common;
using UnityEngine;
using iGUI;
using ui.text;
using aux;

namespace ui.panel
{
    [RequireComponent(typeof(MultistateButton))]
    public sealed class ViewPointView : MonoBehaviour
    {
        public const float Height = 48f;

        [SerializeField] private Area actionButton;
        [SerializeField] private TextControl title;
        [SerializeField] private MultistateButton[] borders;
        [SerializeField] private Element homeIcon;
        [SerializeField] private MultistateButton multipleSelectionToDeleteIcon;

        #region Events

        /// <summary>
        /// Explicit backing delegates let Reset drop every handler at once by assigning null.
        /// </summary>
        private Action<EventModifiers> OnClickedCallback;
        public event Action<EventModifiers> OnClicked
        {
            add
            {
                OnClickedCallback = (Action<EventModifiers>)Delegate.Combine(OnClickedCallback, value);
            }
            remove
            {
                OnClickedCallback = (Action<EventModifiers>)Delegate.Remove(OnClickedCallback, value);
            }
        }

        private Action<string> OnChangeTitleCallback;
        public event Action<string> OnChangeTitle
        {
            add
            {
                OnChangeTitleCallback = (Action<string>)Delegate.Combine(OnChangeTitleCallback, value);
            }
            remove
            {
                OnChangeTitleCallback = (Action<string>)Delegate.Remove(OnChangeTitleCallback, value);
            }
        }

        private Action OnSelectToDeleteCallback;

        public event Action OnSelectToDelete
        {
            add
            {
                OnSelectToDeleteCallback = (Action)Delegate.Combine(OnSelectToDeleteCallback, value);
            }
            remove
            {
                OnSelectToDeleteCallback = (Action)Delegate.Remove(OnSelectToDeleteCallback, value);
            }
        }

        #endregion

        /// <summary>
        /// Reads the vertical position last set through Refresh from the MultistateButton on the
        /// same object.
        /// </summary>
        public float Y { get { return Holder.positionAndSize.y; } }

        private MultistateButton Holder;

        private void Awake()
        {
            Holder = GetComponent<MultistateButton>();

            // Clicks always report no modifier keys, as EventModifiers value 0.
            actionButton.clickCallback += () =>
            {
                if (OnClickedCallback != null)
                    OnClickedCallback(0);
            };

            multipleSelectionToDeleteIcon.clickCallback += () =>
            {
                if (OnSelectToDeleteCallback != null)
                    OnSelectToDeleteCallback();
            };

            // Selecting the whole title on focus lets typing replace the old name.
            title.focusCallback += (TextControl control) =>
            {
                title.Editor.SelectAll();
            };

            // The title is reported whenever the field loses focus, changed or not; ViewPointModel
            // ignores an unchanged name.
            title.unFocusCallback += (TextControl control) =>
            {
                if (OnChangeTitleCallback != null)
                    OnChangeTitleCallback(control.Title);
            };

            multipleSelectionToDeleteIcon.enableCallback += OnEnableCallback;
            multipleSelectionToDeleteIcon.disableCallback += OnEnableCallback;
            homeIcon.enableCallback += OnEnableCallback;
            homeIcon.disableCallback += OnDisableCallback;
        }

        void OnDestroy()
        {
            multipleSelectionToDeleteIcon.enableCallback -= OnEnableCallback;
            multipleSelectionToDeleteIcon.disableCallback -= OnEnableCallback;
            homeIcon.enableCallback -= OnEnableCallback;
            homeIcon.disableCallback -= OnDisableCallback;
        }

        private void OnEnableCallback(iGUIElement e)
        {
            RefreshTitlePading(true);
        }

        private void OnDisableCallback(iGUIElement e)
        {
            RefreshTitlePading(false);
        }

        /// <summary>
        /// shortWidth true sets a right margin of 42 and false sets 12, then the visible text is
        /// laid out again to fit the new width.
        /// </summary>
        private void RefreshTitlePading(bool shortWidth)
        {
            var margin = title.margin;
            margin.right = shortWidth ? 42 : 12;
            title.setMargin(margin);
            title.RefreshVisibleText();
        }

        /// <summary>
        /// Positions and orders the row, then applies the same content update as the three-argument
        /// overload.
        /// </summary>
        public void Refresh(string viewPointTitle, bool isHome, ViewPointModel.VisualStateEnum visualState, float y, int order)
        {
            Holder.positionAndSize.y = y;
            Holder.order = order;

            Refresh(viewPointTitle, isHome, visualState);
        }

        public void Refresh(string viewPointTitle, bool isHome, ViewPointModel.VisualStateEnum visualState)
        {
            title.Title = viewPointTitle;
            Holder.Tooltip = viewPointTitle;

            // State index is 0 when not focused, 1 when focused with scene changes, and 2 when
            // focused and unchanged; for example IsFocused|SceneHasBeenChanged gives 1.
            var index = !visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) ? 0 : visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged) ? 1 : 2;

            Holder.CurrentState = index;

            // Title editing is offered only for an editable, focused, unchanged view point; then
            // the action button and home icon ignore mouse-over and the title accepts it.
            var activateInteractions = visualState.Has(ViewPointModel.VisualStateEnum.IsEditable) &&
                                      visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) &&
                                      !visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);

            actionButton.ignoreMouseOver = activateInteractions;
            homeIcon.ignoreMouseOver = activateInteractions;
            title.ignoreMouseOver = !activateInteractions;

            index = !visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) ? 0 : visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged) ? 1 : 2;
            // The first border shows only for a focused row, and every border takes the same state
            // index.
            borders[0].enabled = index != 0;
            foreach (var border in borders)
            {
                border.CurrentState = index;
            }
            homeIcon.setEnabled(isHome);

            // The delete checkbox never appears on the home view point.
            var activateDeleteMode = visualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode) && !isHome;
            multipleSelectionToDeleteIcon.setEnabled(activateDeleteMode);

            if (activateDeleteMode)
            {
                // Non-editable view points show the checkbox in passive mode; state 1 marks it as
                // chosen for deletion.
                multipleSelectionToDeleteIcon.Passive = !visualState.Has(ViewPointModel.VisualStateEnum.IsEditable);
                multipleSelectionToDeleteIcon.CurrentState = visualState.Has(ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete) ? 1 : 0;
            }
        }

        /// <summary>
        /// Called on each spawn. It hides the icons and the first border, sets placeholder text,
        /// and clears all three event callbacks so earlier owners stop receiving row events.
        /// </summary>
        public void Reset()
        {
            Holder.CurrentState = 0;
            title.Title = "non initialized";
            actionButton.ignoreMouseOver = false;
            homeIcon.ignoreMouseOver = false;
            title.ignoreMouseOver = true;

            homeIcon.enabled = false;
            multipleSelectionToDeleteIcon.enabled = false;
            borders[0].enabled = false;

            OnClickedCallback = null;
            OnChangeTitleCallback = null;
            OnSelectToDeleteCallback = null;
        }

        public void SetAnchor(iGUIElement anchor)
        {
            title.SetAnchor(anchor);
        }

        public void StartEditTitle()
        {
            StartCoroutine(StartEditTitleImpl());
        }

        private IEnumerator StartEditTitleImpl()
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            // need to start edit after all actions within a frame
            title.focus();
        }
    }
}
