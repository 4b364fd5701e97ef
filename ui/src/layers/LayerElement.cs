/*
 * Row view for one layer in the layers list, bound to a LayersTable.LayerState model. Awake wires
 * whichever buttons are assigned to click handlers and gathers the child StyleControllers.
 * Initialize must then be called: it copies the model's flags into the buttons, registers the row
 * as the model's View, resets both change events and refreshes the styles. Clicks toggle the
 * button state, raise VisibilityChange or OpacityChange for subscribers and record a statistic. A
 * title click opens LayerItemsWindow for this layer.
 */
namespace layers
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;

    using aux;

    using iGUI;

    using ui.common;

    /// <summary>
    /// The required component is the one Awake stores in Holder, so that lookup cannot come back
    /// empty.
    /// </summary>
    [RequireComponent(typeof(iGUIElement))]
    public class LayerElement : CategoryElement
    {
        public ToggleButton visibilityButton;
        public ToggleButton opacityButton;
        public Element titleButton;
        public Element showInfo;

        /// <summary>
        /// Collected once in Awake and refreshed in Initialize, so styles follow each newly bound
        /// model.
        /// </summary>
        private StyleController[] styleControllers;

        public LayersTable.LayerState Model { get; set; }

        /// <summary>
        /// Reads through Model, so it needs Initialize to have run first; on a null Model it throws
        /// a NullReferenceException.
        /// </summary>
        public int Id
        {
            get
            {
                return this.Model.Id;
            }
        }

        /// <summary>
        /// Both events start with empty handlers, so they can be raised without a null check.
        /// </summary>
        public event Action<LayerElement> VisibilityChange = a => { };
        public event Action<LayerElement> OpacityChange = a => { };

        protected void Awake()
        {
            Holder = GetComponent<iGUIElement>();
            if (visibilityButton != null)
            {
                visibilityButton.clickCallback += this.OnVisibilityClick;
            }
            if (opacityButton != null)
            {
                opacityButton.clickCallback += this.OnOpacityClick;
            }
            if (titleButton != null)
            {
                titleButton.clickCallback += this.OnShowInfoClick;
            }
            styleControllers = GetComponentsInChildren<StyleController>();
        }

        public void Initialize(LayersTable.LayerState model)
        {
            Model = model;
            Model.View = this;
            this.Visible = model.Visible;
            this.Opaque = model.Opaque;
            this.Passive = model.Passive;
            this.Title = model.Title;
            SetTitle(this.Title);
            this.gameObject.name = string.Format("layer_{0}", Title);

            IsLayer = true;

            // Replacing the handlers drops every earlier subscriber, so listeners have to
            // subscribe after each Initialize call.
            VisibilityChange = a => { };
            OpacityChange = a => { };

            if (styleControllers != null) {

                foreach (var item in styleControllers) {
                    item.RefreshStyle();
                }
            }
        }

        /// <summary>
        /// The base version writes this.Title, which Initialize sets just before, to the title
        /// button when one is assigned.
        /// </summary>
        protected virtual void SetTitle(string title)
        {
            if (titleButton != null)
            {
                titleButton.Title = this.Title;
            }
        }

        /// <summary>
        /// Write-only. Button state 0 means shown and 1 means hidden. The opacity button is made
        /// passive whenever the layer is hidden.
        /// </summary>
        public bool Visible
        {
            set
            {
                if (this.visibilityButton != null)
                {
                    visibilityButton.CurrentState = value ? 0 : 1;
                }

                if (this.opacityButton != null)
                {
                    this.opacityButton.Passive = this.visibilityButton.CurrentState == 1;
                }
            }
        }

        /// <summary>
        /// Write-only: opacity button state 0 means opaque and 1 means transparent.
        /// </summary>
        public bool Opaque
        {
            set
            {
                if (this.opacityButton != null)
                {
                    this.opacityButton.CurrentState = (value) ? 0 : 1;
                }
            }
        }

        /// <summary>
        /// Turns interaction off or on for all three buttons together.
        /// </summary>
        public bool Passive
        {
            set
            {
                if (this.visibilityButton != null)
                {
                    this.visibilityButton.passive = value;
                }

                if (this.opacityButton != null)
                {
                    this.opacityButton.passive = value;
                }

                if (this.titleButton != null)
                {
                    this.titleButton.passive = value;
                }
            }
        }

        /// <summary>
        /// The toggle happens first, so the opacity button's passivity and the subscribers see the
        /// new state. The statistic is recorded after the subscribers run and reports Model.Visible
        /// as it stands then.
        /// </summary>
        private void OnVisibilityClick()
        {
            this.visibilityButton.Toggle();
            if(this.opacityButton != null)
            {
                this.opacityButton.Passive = this.visibilityButton.CurrentState == 1;
            }

            this.VisibilityChange(this);
            Statistics.AddStat(vim.StatActionType.CategoryVisibility, new Dictionary<string, string>()
                {
                    {"is_visible", this.Model.Visible.ToString()}
                });
        }

        private void OnOpacityClick()
        {
            this.opacityButton.Toggle();
            this.OpacityChange(this);
            Statistics.AddStat(vim.StatActionType.CategoryXRay, new Dictionary<string, string>()
                {
                    {"is_opaque", this.Model.Opaque.ToString()}
                });
        }

        /// <summary>
        /// The items window is placed in the right panel before it is filled with this layer's
        /// objects.
        /// </summary>
        protected void OnShowInfoClick()
        {
            Singleton<ui.screens.RightPanel>.Instance.Child = Singleton<LayerItemsWindow>.Instance;
            Singleton<LayerItemsWindow>.Instance.UpdateListView(this.Id, this.Title);
        }
    }
}
