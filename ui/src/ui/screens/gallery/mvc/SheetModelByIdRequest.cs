/*
 * Stores the ids that a gallery filter should let through and raises OnFilterValueChanged whenever
 * that array is replaced; IsActive is true only for a non-null, non-empty array.
 */
using System;

namespace ui.screens.gallery.mvc
{
    public sealed class SheetModelByIdRequest : FilterRequest<GalleryElementModel>
    {
        private string[] _idsThatShouldPassFilter;

        public SheetModelByIdRequest()
            : base()
        {
        }

        public bool IsActive
        {
            get { return IdsThatShouldPassFilter != null && IdsThatShouldPassFilter.Length > 0; }
        }

        public int OrderID
        {
            get;
            set;
        }

        public event Action OnFilterValueChanged;

        public bool MatchFilter(GalleryElementModel model)
        {
            return true;
        }


        public string[] IdsThatShouldPassFilter
        {
            get { return _idsThatShouldPassFilter; }

            set
            {
                // Arrays compare by reference here, so assigning a new array with identical
                // contents still raises OnFilterValueChanged, while assigning the same instance
                // again does not.
                if (_idsThatShouldPassFilter == value) return;
                _idsThatShouldPassFilter = value;
                if (OnFilterValueChanged != null)
                    OnFilterValueChanged();
            }
        }
    }
}
