/*
 * Shows visibility and opacity toggles for the layer a collider object belongs to. It keeps them
 * in step with that layer's state through the state's changed event and writes button clicks back
 * to LayersTable.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using ui.common;

public class ToolTipOpacityHeader : MonoBehaviour
{
	public ToggleButton visibilityButton;
	public ToggleButton opacityButton;
	
	public iGUIElement Holder
	{
		get; private set;
	}

	public LayersTable.LayerState Model
	{
		get;
		set;
	}
	
	void Awake ()
	{
		this.Holder = this.GetComponent<iGUIElement>();
		this.visibilityButton.clickCallback += this.OnVisibilityClick;
		this.opacityButton.clickCallback += this.OnOpacityClick;
	}
	
	public void ToggleVisible (bool visible)
	{
		this.Holder.setEnabled(visible);
	}
	
	public void Refresh (SceneBuilder2.ObjectColliderMem target)
	{
		LayersTable.LayerState model = this.FindState(target);
		if (model != null)
		{
			this.Refresh(model);
		}
		else
		{
			this.Holder.setEnabled(false);
		}
	}

	/// <summary>
	/// Moves the changed subscription from the previous model to the new one, so only one layer
	/// drives the buttons.
	/// </summary>
	private void Refresh (LayersTable.LayerState model)
	{
		if (this.Model != null)
		{
			this.Model.changed -= this.HandleModelChange;
		}
		this.Model = model;
		this.Model.changed += this.HandleModelChange;
		
		this.Visible = model.Visible;
		this.Opaque = model.Opaque;
		this.Passive = model.Passive;
	}
	
	private void HandleModelChange ()
	{
		this.Visible = this.Model.Visible;
		this.Opaque = this.Model.Opaque;
		this.Passive = this.Model.Passive;
	}

	public bool Visible
	{
		set
		{
			if (this.visibilityButton != null)
			{
				// Button state 0 means on and 1 means off. A hidden layer puts the visibility
				// button in state 1, which makes the opacity button passive.
				this.visibilityButton.CurrentState = ((!value) ? 1 : 0);
			}
			if (this.opacityButton != null)
			{
				this.opacityButton.Passive = (this.visibilityButton.CurrentState == 1);
			}
		}
	}
	
	public bool Opaque
	{
		set
		{
			if (this.opacityButton != null)
			{
				this.opacityButton.CurrentState = ((!value) ? 1 : 0);
			}
		}
	}
	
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
		}
	}


	/// <summary>
	/// The layer id is the collider's semantic type when the scene has semantic types, otherwise
	/// its object type cast to int. The first layer state with that id wins.
	/// </summary>
	private LayersTable.LayerState FindState (SceneBuilder2.Obj target)
	{
		if (target == null)
		{
			return null;
		}
		
		int key;
		if (SceneBuilder2.Instance.ExistSemanticTypes())
		{
			key = target.GetColliderDef().semanticType;
		}
		else
		{
			key = ((int)target.GetColliderDef().objectType);
		}
		
		IList<LayersTable.LayerState> states = LayersTable.Instance.layersStates;
		for (int i = 0; i < states.Count; i++)
		{
			LayersTable.LayerState state = states[i];
			if (state.Id == key)
			{
				return state;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Toggles the button locally, then sets the layer to the inverse of the model's value. Refresh
	/// must have set Model beforehand.
	/// </summary>
	private void OnVisibilityClick ()
	{
		visibilityButton.Toggle();
		this.opacityButton.Passive = (this.visibilityButton.CurrentState == 1);
		LayersTable.Instance.SetVisibility (this.Model.Id, !this.Model.Visible, true);
	}

	private void OnOpacityClick ()
	{
		opacityButton.Toggle();
		LayersTable.Instance.SetOpaque (this.Model.Id, !this.Model.Opaque, true);
	}
}
