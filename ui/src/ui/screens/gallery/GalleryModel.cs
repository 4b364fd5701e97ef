/*
 * Adapts attachments and documents to IGalleryData, and keeps the state of one gallery filter
 * category separate from its on-screen row. CategoryOfFilterModel holds the name, order, expansion
 * state and selection count. Repaint creates a CategoryOfFilterView under the scroll view on first
 * use and pushes that state into it, and Release recycles the view. Clicks on the view update the
 * model first, then raise clickCallback or clearCallback.
 */
namespace ui.screens.gallery
{
    using System;
    using iGUI;
    using static vim.Marker;
    using ralveto;

    public class AttachGalleryWrapper : IGalleryData
    {
        public AttachGalleryWrapper(AttachmentComment attach)
        {
            this.attach = attach;
        }

        public AttachmentComment attach { get; private set; }

        public string Id { get { return attach.GUID.ToString(); } }

        public string Title { get { return attach.Filename; } }

        public DateTime DateCreated { get { return attach.Created; } }
    }

    public class DocumentGalleryWrapper : IGalleryData
    {
        public DocumentGalleryWrapper(Project.IDocument document)
        {
            this.document = document;
        }

        public Project.IDocument document { get; private set; }

        public string Id { get { return document.UUID; } }

        /// <summary>
        /// The last element of path is used, so path must hold at least one element.
        /// </summary>
        public string Title { get { return document.path[document.path.Count - 1]; } }

        public DateTime DateCreated { get { return document.created; } }
    }

    public sealed class CategoryOfFilterModel : FilterElementModel
    {
        public CategoryOfFilterModel(string name, iGUIScrollView parent, CategoryOfFilterView prefab)
        {
            Name = name;
            holder = parent;
            viewPrefab = prefab;
        }

        public string Name { get; private set; }

        public int Order { get; set; }

        public event Action clickCallback;

        public event Action clearCallback;

        public void Repaint(float y)
        {
            if (View == null)
            {
                View = Spawn();
            }

            View.Refresh(Name, Expanded, y, Order, NumberOfSelectedValues, DrawTopLine);
        }

        public void Release()
        {
            View = null;
        }

        public bool DrawTopLine { get; set; }

        public bool ExpandedByUser { get; set; }

        public bool ExpandedByValue { get; set; }

        /// <summary>
        /// A category shows as expanded if either the user or a value opened it. Assigning Expanded
        /// sets both flags to the same value.
        /// </summary>
        public bool Expanded
        {
            get { return ExpandedByUser || ExpandedByValue; }
            set
            {
                var newValue = value;
                ExpandedByUser = newValue;
                ExpandedByValue = newValue;
            }
        }

        public int NumberOfSelectedValues { get; set; }

        public CategoryOfFilterView View
        {
            get { return _view; }
            private set
            {
                // Assigning the same view again does nothing. Replacing or clearing the view
                // detaches the old one from its parent and passes it to Recycle.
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

        private CategoryOfFilterView Spawn()
        {
            var view = viewPrefab.Spawn(holder.transform);
            // Reset runs before the handlers below are added, which clears any handlers left from
            // the view's previous owner.
            view.Reset(Expanded);
            view.name = Name;
            view.OnExpanded += (uiView) =>
            {
                // Toggles against the combined state and clears the value flag. Example: if only a
                // value had expanded the category, one click sets ExpandedByUser to false and
                // ExpandedByValue to false, which collapses it.
                ExpandedByUser = !Expanded;
                ExpandedByValue = false;

                if (clickCallback != null)
                    clickCallback();
            };
            view.OnClear += (uiView) =>
            {
                // Only the model's count is set to zero here; the view shows the new count after
                // the next Repaint.
                NumberOfSelectedValues = 0;
                if (clearCallback != null)
                    clearCallback();
            };

            return view;
        }

        private readonly iGUIScrollView holder;
        private readonly CategoryOfFilterView viewPrefab;
        private CategoryOfFilterView _view;
    }
}
