/*
 * Base model for selectable image tiles in the gallery. The Descriptor supplies Id, Title and
 * ModificationDate, and selection and highlighting are kept as bits in VisualState. Each spawned
 * ImageElementView has its select button wired to SelectHandler, which asks the Controller to
 * select or unselect this model depending on the current Selected bit.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using ralveto;

namespace ui.screens.gallery.mvc
{
    public abstract class ImageElementModel : GalleryElementModel
    {
        public abstract void Export();
        /// <summary>
        /// Yields progress values that the gallery screen scales as a 0 to 1 fraction of this
        /// element's share.
        /// </summary>
        public abstract IEnumerable<float> Export(string path);
        
        private IGalleryData _descriptor;
        public ImageElementModel(IGalleryData data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
            : base(_controller, _viewPrefab)
        {
            Descriptor = data;
            if(IsSelectable)
                VisualState |= VisualStateEnum.Selectable;
        }

        /// <summary>
        /// The setter needs a non-null value, because its Id, Title and DateCreated are read at
        /// once. Assigning the same instance does nothing.
        /// </summary>
        public virtual IGalleryData Descriptor
        {
            get { return _descriptor; }
            set
            {
                if (_descriptor == value) return;

                _descriptor = value;
                Id = _descriptor.Id;
                Title = _descriptor.Title;
                ModificationDate = Descriptor.DateCreated;
            }
        }

        public override bool IsSelectable
        {
            get { return true; }
        }

        public override void Select()
        {
            VisualState |= VisualStateEnum.Selected;
        }

        public override void Unselect()
        {
            VisualState &= ~VisualStateEnum.Selected;
        }

        public override void Highlight()
        {
            VisualState |= VisualStateEnum.Highlighted;
        }

        public override void Unhighlight()
        {
            VisualState &= ~VisualStateEnum.Highlighted;
        }

        protected override GalleryElementView Spawn()
        {
            var result = base.Spawn() as ImageElementView;
            result.OnSelectWasClicked += SelectHandler;
            return result;
        }

        private void SelectHandler()
        {
            if (VisualState.Has(VisualStateEnum.Selected))
                Controller.UnSelectItem(this);
            else
                Controller.SelectItem(this);
        }

        protected float ExportingProgress { get; set; }
    }
}
