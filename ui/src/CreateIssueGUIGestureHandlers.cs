/*
 * Extends the base gesture handler so that, on Awake, the serialized MarkupManager's seven
 * inspectors (rect, arrow, text, callout, ellipse, polyline, pen) are added to
 * runtimeblockContainers. Each inspector's own element and all of its comboboxes are added.
 * base.Awake runs first, so the base setup exists before these entries are appended.
 */
using UnityEngine;
using iGUI;

public class CreateIssueGUIGestureHandlers : GUIGesturesHandler
{
	[SerializeField]
	private MarkupManager manager;
	
	protected override void Awake()
	{
		base.Awake();
		// Each inspector adds its element first and then its comboboxes; manager and every
		// inspector must be assigned before Awake, or these accesses throw.
		runtimeblockContainers.Add(manager.rectInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.rectInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.arrowInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.arrowInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.textInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.textInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.calloutInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.calloutInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.ellipseInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.ellipseInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.polylineInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.polylineInspector.GetComboboxes());
		runtimeblockContainers.Add(manager.penInspector.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(manager.penInspector.GetComboboxes());
	}
}
