/*
 * Combo box that moves chosen elements between layers while it is expanded. Awake records each
 * element's authored layer. Refresh runs on every expansion change and once in Start. While
 * expanded it puts the decrease set on layer 0 and the increase set on layer 9, and when folded it
 * restores the recorded layers. Subclasses fill in RefreshExpandButton, which runs on each refresh
 * and whenever the selected item changes.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.common
{
	//usefull for Style button as expand/collapse button
	public class CompactComboBox : ComboBox
	{
		[SerializeField]
		private iGUIElement[] decreseLayerElements;
		[NonSerialized]
		private int[] decreseLayerElementsLayers;

		[SerializeField]
		private iGUIElement[] increaseLayerElements;
		[NonSerialized]
		private int[] increaseLayerElementsLayers;

		protected override void Awake()
		{
			base.Awake();

			Items.OnSelectedItemChanged += (item) => RefreshExpandButton();

			decreseLayerElementsLayers = new int[decreseLayerElements.Length];
			for(int i = 0; i < decreseLayerElements.Length; i++)
				decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;

			increaseLayerElementsLayers = new int[increaseLayerElements.Length];
			for(int i = 0; i < increaseLayerElements.Length; i++)
				increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
		}
		protected override void Start()
		{
			base.Start();

			Refresh();
		}

		protected virtual void RefreshExpandButton()
		{}

		protected override void Refresh()
		{
			base.Refresh();

			for(int i = 0; i < decreseLayerElements.Length; i++)
			{
				var desiredLayer = !Expanded ? decreseLayerElementsLayers[i] : 0;
				var element = decreseLayerElements[i];
				element.setLayer(desiredLayer);
			}

			for(int i = 0; i < increaseLayerElements.Length; i++)
			{
				var desiredLayer = !Expanded ? increaseLayerElementsLayers[i] : 9;
				var element = increaseLayerElements[i];
				element.setLayer(desiredLayer);
			}

			RefreshExpandButton();
		}
	}
}
