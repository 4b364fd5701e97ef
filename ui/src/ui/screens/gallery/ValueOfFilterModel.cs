/*
 * Models one selectable value inside a filter category and lazily owns the pooled view that draws
 * it. Repaint spawns a view under the scroll holder the first time it is needed, then refreshes it
 * with name, selection, position and order. Release recycles the view. Selection events from the
 * view are forwarded through clickCallback, so listeners subscribe to the model rather than to a
 * view instance that may be recycled.
 */
using System;
using UnityEngine;
using iGUI;

namespace ui.screens.gallery {
    public sealed class ValueOfFilterModel : FilterElementModel {

        ValueOfFilterView _view;
        readonly iGUIScrollView holder;
        readonly ValueOfFilterView viewPrefab;

        public event Action<EventModifiers> clickCallback;

        public ValueOfFilterModel(string name, CategoryOfFilterModel category, iGUIScrollView parent, ValueOfFilterView prefab) {
            Name = name;
            Category = category;
            holder = parent;
            viewPrefab = prefab;
        }

        public string Name {
            get;
            private set;
        }

        public int Order {
            get; set;
        }

        public void Repaint(float y) {
            if (View == null) {
                View = Spawn();
            }
            View.Refresh(Name, Selected, y, Order);
        }

        public void Release() {
            View = null;
        }

        public bool Selected {
            get;
            set;
        }

        public CategoryOfFilterModel Category {
            get;
            private set;
        }

        public ValueOfFilterView View {
            get { return _view; }
            private set {
                // Assigning the same view does nothing. Otherwise the old view is detached from
                // its parent and recycled before the new one is stored, which is how Release, by
                // assigning null, returns the view to the pool.
                if (_view == value) {
                    return;
                }
                if (_view != null) {
                    _view.transform.parent = null;
                    _view.Recycle();                    
                }
                _view = value;
            }
        }

        ValueOfFilterView Spawn() {
            var view = viewPrefab.Spawn(holder.transform);
            // Reset clears the view's earlier OnSelected subscribers, so a recycled view stops
            // firing for the model that used it before.
            view.Reset(Selected);
            view.name = Name;
            // The lambda reads clickCallback at click time, so handlers added after spawning still
            // receive the event.
            view.OnSelected += (modifiers) => { if (clickCallback != null) { clickCallback(modifiers); } };
            return view;
        }
    }
}
