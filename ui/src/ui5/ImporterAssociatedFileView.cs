/*
 * A list row with two text labels and two buttons. Awake routes each button click to an invoker
 * method that raises the matching event. The bound model subscribes to those events and calls the
 * Repaint overloads, which set the row's vertical position, its label text and whether each button
 * is interactable.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class ImporterAssociatedFileView : MonoBehaviour, IView5
    {
        #region Inspector Fields
        [SerializeField]
        private Text    sourceFileName;
        [SerializeField]
        private Text    importerName;
        [SerializeField]
        private Button  changeImporterSettingsButton;
        [SerializeField]
        private Button  removeButton;
        #endregion

        #region View Events
        public event Action OnChangeImporterSettings;
        public event Action OnRemoveAssociation;
        #endregion

        #region Instance Fields
        private RectTransform rectTransform;
        #endregion

        #region IView5
        public bool reparentOnRecycle { get { return true; } }
        #endregion

        #region Unity lifecycle
        void Awake()
        {
            // The as-cast cannot yield null here because RequireComponent guarantees that a
            // RectTransform is present.
            rectTransform = transform as RectTransform;
            changeImporterSettingsButton.onClick.AddListener(FierOnChangeImporterSettings);
            removeButton .onClick.AddListener(FierOnRemoveAssociation);
        }
        #endregion

        #region Event Invocator

        /// <summary>
        /// Public, so the event can also be raised without a click. The null check keeps a press
        /// from throwing when no model is bound.
        /// </summary>
        public void FierOnChangeImporterSettings()
        {
            if(OnChangeImporterSettings != null)
            {
                OnChangeImporterSettings();
            }
        }

        public void FierOnRemoveAssociation()
        {
            if (OnRemoveAssociation != null)
            {
                OnRemoveAssociation();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Drops every subscriber at once, which lets a reused view be rebound to another model
        /// without extra handlers.
        /// </summary>
        public void ResetEvents()
        {
            OnChangeImporterSettings = null;
            OnRemoveAssociation      = null;
        }

        /// <summary>
        /// y is a downward offset from the anchor, so y = 40 places the row at (0, -40). The
        /// horizontal position is always 0.
        /// </summary>
        public void Repaint(float y)
        {
            rectTransform.anchoredPosition = new Vector2(0f, -y);
        }

        public void Repaint(string fileName, string importerName)
        {
            this.sourceFileName.text = fileName;
            this.importerName.text   = importerName;
        }

        /// <summary>
        /// A non-interactable Unity button does not invoke onClick, so a disabled button cannot
        /// raise its event.
        /// </summary>
        public  void Repaint(bool isEditable, bool isRemovable)
        {
            changeImporterSettingsButton.interactable = isEditable;
            removeButton.interactable                 = isRemovable;
        }

        #endregion
    }
}
