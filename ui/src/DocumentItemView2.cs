/*
 * Recyclable row view of the sheet tree's second column. It forwards its buttons' clicks as plain
 * events, sits at the y offset given by Repaint, and shows a blue background when its node is
 * selected.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base row view of the second column of the sheets tree (notifications and the open button), kept
/// level with the first column's row.
/// </summary>
public abstract class DocumentItemView2 : MonoBehaviour, IView5
{
	[SerializeField]
	public RectTransform rect;
	[SerializeField]
	private ColorToggle5 backgroundColorToggle;
	[SerializeField]
	public Button clickAreaBtn;
	[SerializeField]
	public DoubleClickButton doubleClickBtn;
	[SerializeField]
	public Button openBtn;

	/// <summary>
	/// DocumentNode subscribes to these right after calling ResetEvents, which drops handlers left
	/// from the view's previous use.
	/// </summary>
	public event Action OnClick;
	public event Action OnDoubleClick;
	public event Action OnOpenClick;

	public bool reparentOnRecycle
	{
		get { return true; }
	}

	public virtual void ResetEvents()
	{
		OnClick = null;
		OnDoubleClick = null;
		OnOpenClick = null;
	}

	/// <summary>
	/// y grows downward, so a y of 40 places the row at an anchored position of (0, -40).
	/// </summary>
	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}

	/// <summary>
	/// Listeners are attached once per instance. Each lambda reads its event at click time, so
	/// handlers replaced after ResetEvents work without rewiring the buttons. Buttons that are not
	/// assigned are skipped.
	/// </summary>
	protected virtual void Awake()
	{
		if (clickAreaBtn != null)
			clickAreaBtn.onClick.AddListener(() => { if (OnClick != null) OnClick(); });
		if (doubleClickBtn != null)
			doubleClickBtn.onDoubleClick.AddListener(() => { if (OnDoubleClick != null) OnDoubleClick(); });
		if (openBtn != null)
			openBtn.onClick.AddListener(() => { if (OnOpenClick != null) OnOpenClick(); });
	}

	/// <summary>
	/// The toggle is on when the node is selected, or when it is chosen while multi-select mode is
	/// on.
	/// </summary>
	protected void Refresh(DocumentNode data)
	{
		if (backgroundColorToggle != null)
			backgroundColorToggle.SetState(data.ShowBlueBackground);
	}
}
