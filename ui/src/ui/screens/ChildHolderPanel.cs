/*
 * A panel that shows one PanelChild at a time inside childHolder. Setting Child detaches the old
 * child, restoring its saved parent and hiding it, then reparents the new one, refreshes the
 * layout, opens it unless minimized, and raises ChildChanged. Closing a child minimizes the panel
 * first and clears the child when the animation ends, while a project change clears it at once.
 */
using System;
using UnityEngine;
using ui.common;
using aux;
using iGUI;

namespace ui.screens
{
    public abstract class ChildHolderPanel : Panel
    {
        [SerializeField]
        private iGUIElement childHolder;

        private Transform parentBackup;
        private PanelChild _child;
        public PanelChild Child
        {
            get { return _child; }
            set
            {
                // The disposer runs on every exit, the early return included, and sets Visible
                // from whether a child remains. Through the Visible setter, that also sets
                // Minimized.
                var disposeChildChanged = new ActionDisposer( () => {
                    Visible = _child != null;
                });

                using (disposeChildChanged)
                {
                    if (_child == value)
                    {
                        return;
                    }

                    if (_child != null)
                    {
                        _child.Closed -= CloseChild;
                        _child.Parent = parentBackup;
                        _child.Hide();
                    }

                    var oldChild = _child;
                    _child = value;
                    if (_child != null)
                    {
                        // Kept so the child returns to its former parent when it is replaced.
                        parentBackup = _child.Parent;
                        _child.Parent = this.childHolder.transform;
                        _child.Closed += CloseChild;
                        Holder.refreshRect();
                        _child.Visible = true;
                        if (!Minimized)
                        {
                            _child.Open();
                        }
                    }

                    if (ChildChanged != null)
                    {
                        ChildChanged(oldChild, _child);
                    }
                }
            }
        }

        public event Action<PanelChild, PanelChild> ChildChanged;

		private void CloseChild()
		{
			if (!Minimized)
			{
				//Listen for animation end
				AnimationFinished += OnAnimationFinished;

				Minimized = true;
			} 
			else
			{
				Child = null;
			}
		}

		private void OnAnimationFinished (bool visible)
		{
			// Unsubscribed at once, so the handler runs for a single animation only.
			AnimationFinished -= OnAnimationFinished;
			Child = null;
		}

        protected virtual void ToggleState(bool minimized)
        {
			if(Child == null)
			{
				return;
			}

            if (minimized)
            {
                Child.Minimize();
            }
            else
            {
                Child.Open();
            }
        }

        protected virtual void Start()
        {
            // Minimizing or restoring the panel minimizes or opens the current child.
            OriginalStateChanged += ToggleState;

            LoadedProject.OnProjectWasChanged += delegate
            {
                Child = null;
            };
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Minimized is set before the base setter runs, so hiding the panel also minimizes
                // it.
                Minimized = !value;
                base.Visible = value;
            }
        }
    }
}
