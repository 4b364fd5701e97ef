using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Scroll rect of a list kept level with other lists: act tells that the user scrolls this one
/// (drag or wheel), upd that its position changed.
/// </summary>
public class MyScroll : ScrollRect
{
	public event Action act;
	public event Action upd;

	protected override void Awake()
	{
		base.Awake();
		onValueChanged.AddListener(position => { if (upd != null) upd(); });
	}

	public override void OnBeginDrag(PointerEventData eventData)
	{
		FireAct();
		base.OnBeginDrag(eventData);
	}

	public override void OnScroll(PointerEventData data)
	{
		FireAct();
		base.OnScroll(data);
	}

	private void FireAct()
	{
		if (act != null)
			act();
	}
}

/// <summary>
/// Scrollbar that tells when the user drags it (touch).
/// </summary>
public class MyScrollbar : Scrollbar
{
	public event Action touch;

	public override void OnDrag(PointerEventData eventData)
	{
		if (touch != null)
			touch();
		base.OnDrag(eventData);
	}
}
