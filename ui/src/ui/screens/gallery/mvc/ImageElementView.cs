/*
 * Tile view for an image element with a selection toggle. Awake forwards toggle clicks to whatever
 * handlers are attached through OnSelectWasClicked. Refresh maps the model's VisualState flags
 * onto the toggle and the Holder: in selection mode both show the Selected bit, otherwise only the
 * Holder shows the Highlighted bit.
 */
using System;
using UnityEngine;
using aux;

namespace ui.screens.gallery.mvc
{
    public class ImageElementView : GalleryElementView
    {
        [SerializeField] private ui.common.MultistateButton selectionElement;

        private Action _onSelectWasClicked;

        #region MonoBehaviour Voodoo

        protected override void Awake()
        {
            base.Awake();
            // The delegate reads _onSelectWasClicked at click time, so handlers added or removed
            // later, or cleared by Reset, take effect.
            selectionElement.clickCallback += delegate
            {
                if (null != _onSelectWasClicked) _onSelectWasClicked();
            };
        }

        #endregion

        public override void Reset()
        {
            base.Reset();
            this.selectionElement.enabled = false;
            this.selectionElement.CurrentState = 0;
            _onSelectWasClicked = null;
        }

        private void ActivateNormalMode(bool highlighted)
        {
            this.selectionElement.setEnabled(false);
            this.Holder.CurrentState = highlighted ? 1 : 0;
        }

        private void ActivateSelectionMode(bool isSelectable, bool isSelected)
        {
            this.selectionElement.setEnabled(isSelectable);
            this.selectionElement.CurrentState = isSelected ? 1 : 0;
            this.Holder.CurrentState = isSelected ? 1 : 0;
        }

        public event Action OnSelectWasClicked
        {
            add { this._onSelectWasClicked += value; }
            remove { this._onSelectWasClicked -= value; }
        }

        public override void Refresh(GalleryElementModel.VisualStateEnum state)
        {
            if (state.Has(GalleryElementModel.VisualStateEnum.InSelecionMode))
            {
                bool isSelectable = state.Has(GalleryElementModel.VisualStateEnum.Selectable);
                // Selected counts only when Selectable is also set, so a selected but unselectable
                // element shows state 0.
                bool isSelected = isSelectable && state.Has(GalleryElementModel.VisualStateEnum.Selected);
                this.ActivateSelectionMode(isSelectable, isSelected);
            }
            else
            {
                bool isHighlighted = state.Has(GalleryElementModel.VisualStateEnum.Highlighted);
                this.ActivateNormalMode(isHighlighted);
            }
        }
    }
}
