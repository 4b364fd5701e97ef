/*
 * Wraps one SViewPoint record for the view-point list. Most properties read and write straight
 * through to the record, and those shown in the row call Repaint so the ViewPointView row stays
 * current. The row is created lazily by Repaint(float y), which must run before the parameterless
 * Repaint has any effect. Release recycles the row. Clicks, title edits and delete selection from
 * the row are forwarded as the action, ChangeName and OnSelected events.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using static ralveto.Project;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed class ViewPointModel
    {
        public ViewPoint PViewPoint { get; set; }

        private SViewPoint _rawData;

        public SViewPoint RawData
        {
            get { return _rawData; }
            // Only swaps the reference: assigning a new record neither repaints nor re-reads
            // Order.
            set
            {
                if (ReferenceEquals(_rawData, value))
                    return;

                _rawData = value;

            }
        }

        #region Visual state

        /// <summary>
        /// Bit flags, combined freely; the row uses IsFocused, SceneHasBeenChanged, IsEditable,
        /// IsInSelectionMode and HasBeenMarkedToDelete to pick its styling.
        /// </summary>
        [Flags]
        public enum VisualStateEnum
        {
            None = 0,
            IsFocused = 1,
            SceneHasBeenChanged = 2,
            IsInSelectionMode = 4,
            HasBeenMarkedToDelete = 8,
            IsEditable = 16
        }

        private VisualStateEnum _visualState;

        public VisualStateEnum VisualState
        {
            get { return _visualState; }
            // Repaint runs before the event, so listeners see the row already updated; assigning
            // an equal value does neither.
            set
            {
                if (_visualState == value)
                    return;

                _visualState = value;

                Repaint();

                if (OnVisualStateChanged != null)
                    OnVisualStateChanged(_visualState);
            }
        }

        public event Action<VisualStateEnum> OnVisualStateChanged;

        #endregion

        #region Properties

        public string Name
        {
            get { return RawData.name; }
            // Writes into the record and repaints but raises no ChangeName; that event comes only
            // from the row's title editor.
            set
            {
                if (RawData.name == value)
                    return;

                RawData.name = value;

                Repaint();
            }
        }

        public bool IsOriginal
        {
            get { return !RawData.changedByUser; }
        }

        public List<SPlane> planes
        {
            // Never returns null: FillNulls creates the sections object and the list first, so
            // callers can add to the result directly.
            get
            {
                FillNulls();
                return RawData.sections.planes;
            }
            set
            {
                // A null value is stored as a new empty list, which keeps the getter's non-null
                // rule.
                if (value == null)
                {
                    FillNulls();
                    RawData.sections.planes = new List<SPlane>();
                    return;
                }

                FillNulls();
                RawData.sections.planes = value;
            }
        }

        private void FillNulls()
        {
            if (RawData.sections == null)
                RawData.sections = new SSections {planes = new List<SPlane>()};

            if (RawData.sections.planes == null)
                RawData.sections.planes = new List<SPlane>();
        }

        private bool _isHome = false;
        public bool IsHome
        {
            get { return _isHome; }
            set
            {
                if (_isHome == value)
                    return;

                _isHome = value;

                Repaint();
            }
        }

        public string GUID
        {
            get { return RawData.guid; }
        }

        public VisGroup VisibilityGroup
        {
            get { return RawData.visibilityRoot; }
            set { RawData.visibilityRoot = value; }
        }

        public bool FlyMode
        {
            // The record stores the opposite flag, so FlyMode true means walkMode false.
            get { return !RawData.walkMode; }
            set
            {
                if (FlyMode == value)
                    return;

                RawData.walkMode = !value;

                Repaint();
            }
        }

        public float CameraHeight
        {
            get { return RawData.cameraHeight; }
            set
            {
                if (Mathf.Approximately(CameraHeight, value))
                    return;

                RawData.cameraHeight = value;

                 Repaint();
            }
        }

        public string SheetId
        {
            get { return RawData.sheetGuid; }
            // The sheet fields are not shown in the row, so unlike Name they do not repaint.
            set
            {
                if (RawData.sheetGuid == value)
                    return;

                RawData.sheetGuid = value;
            }
        }

        public string SheetViewPortId
        {
            get { return RawData.sheetViewPortId; }
            set
            {
                if (RawData.sheetViewPortId == value)
                    return;

                RawData.sheetViewPortId = value;
            }
        }

        public Vector3 SheetPosision
        {
            get { return RawData.sheetPosition.toUnity2(); }
            set
            {
                // Compared per component with Mathf.Approximately, so a position within float
                // tolerance leaves the stored value untouched.
                if (Mathf.Approximately(RawData.sheetPosition.x, value.x) &&
                    Mathf.Approximately(RawData.sheetPosition.y, value.y) &&
                    Mathf.Approximately(RawData.sheetPosition.z, value.z))
                    return;

                RawData.sheetPosition = value.ToVimVector3();
            }
        }

        /// <summary>
        /// Seeded from data.itemPosition in the constructor; later writes are not copied back to
        /// the record and reach the row only on the next Repaint(float y).
        /// </summary>
        public int Order { get; set; }

        #endregion


        private readonly iGUIElement holder;
        private readonly ViewPointView viewPrefab;

        private ViewPointView _view;

        /// <summary>
        /// data must not be null, because its itemPosition is read here.
        /// </summary>
        public ViewPointModel(ViewPoint pViewPoint, SViewPoint data, iGUIElement parent, ViewPointView prefab)
        {
            PViewPoint = pViewPoint;
            holder = parent;
            viewPrefab = prefab;

            RawData = data;
            Order = data.itemPosition;
        }

        #region Actions

        public event Action<ViewPointModel, EventModifiers, bool> action;

        public event Action<string, string> ChangeName;

        public event Action<ViewPointModel> OnSelected;

        public void FireAction(EventModifiers modifiers, bool doesChangePositionImmedeately)
        {
            if (action != null)
                action(this, modifiers, doesChangePositionImmedeately);
        }

        public void FireOnSelected()
        {
            if (OnSelected != null)
                OnSelected(this);
        }

        #endregion

        #region Visual 
        
        public void Repaint(float y)
        {
            // Creates the row on first use; this is the only path that spawns a view and sets its
            // y and order.
            if (View == null)
                View = Spawn();

            View.Refresh(Name, IsHome, VisualState, y, Order);
        }

        public void Repaint()
        {
            // With no row there is nothing to update, so setters called before the first
            // Repaint(float y) only change data.
            if (View == null)
                return;

            View.Refresh(Name, IsHome, VisualState);
        }

        public void Release()
        {
            View = null;
        }

        public ViewPointView View
        {
            get { return _view; }
            // Replacing the view detaches the old row from its parent before recycling it, so a
            // recycled object does not stay inside the list.
            private set
            {
                if (_view == value)
                    return;

                if (_view != null)
                {
                    _view.transform.parent = null;
                    _view.Recycle();
                }

                _view = value;
            }
        }

        private ViewPointView Spawn()
        {
            var view = viewPrefab.Spawn(holder.transform);

            // Reset drops callbacks left on a reused view before the handlers below are added.
            view.Reset();

            view.name = string.Format("{0}.{1}.{2}", Order, Name, GUID);

            view.OnClicked += modifiers => FireAction(modifiers, false);

            // Sends the old and new names only when the title differs; Name itself is not changed
            // here, so a ChangeName listener must apply it.
            view.OnChangeTitle += title =>
            {
                if (ChangeName != null && Name != title)
                    ChangeName(Name, title);
            };

            view.OnSelectToDelete += FireOnSelected;
            view.SetAnchor(holder.container.container);

            return view;
        }
        #endregion
    }
}
