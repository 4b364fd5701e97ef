/*
 * Shows a PDF attachment as a row. Init fills the file name and a size label in megabytes. A click
 * swaps the PDF icon for a loading indicator while AttachmentsStorage opens the file, and the
 * completion callback swaps them back. Normal and hover styles from the base class also change the
 * background and the size label colour. SetBackground does nothing, so the background changes only
 * through hover styling.
 */
using vim;
using UnityEngine;
using amazon.lib;

using aux;
using iGUI;
using ui.common;
using Color = UnityEngine.Color;

public class MarkerAttachPDF : iGUIStyleController, iMarkerAttachmentElement, IGotBackground
{
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIElement pdfImg;
	[SerializeField]
	private Element indicator;
	[SerializeField]
	private iGUIElement background;
	[SerializeField]
	private iGUILabel fileNameLabel;
	[SerializeField]
	private iGUILabel sizeLabel;

	[SerializeField]
	private iGUIElement offlineBorder;
	[SerializeField]
	private StatusAnimator deliveredStatus;

	private static Color normalLabelColor = ColorsDef.FromInt(94, 94, 94);
	private static Color hoverLabelColor = Color.white;

	private static Color hoverBackgroundColor = ColorsDef.FromInt(187, 211, 249);

	public iGUIElement mContainer { get { return container; } }
	public Marker.Comment commentData { get { return _comment; } }
	public GameObject gObject { get { return gameObject; } }

	Marker.AttachmentComment _comment;

	public void SetBackground(Color color)
	{
	}

	public void Init(Marker.AttachmentComment attach)
	{
		_comment = attach;
		// Treats Size as bytes divided by 1024 × 1024, with two decimals: 3,145,728 shows as "3.00
		// MB".
		sizeLabel.label.text = string.Format("{0:0.00} MB", (_comment.Size / (1024f * 1024)));
		fileNameLabel.label.text = _comment.Filename;
	}

	public void RefreshStatus()
	{
		iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
	}

	protected override void Awake()
	{
		base.Awake();
		area.clickCallback += onClick;
	}

	void onClick(iGUIElement elem)
	{
		// A click before Init is ignored.
		if (_comment == null)
			return;

		ToggleIndicator(true);
		Singleton<AttachmentsStorage>.Instance.ShowPDF(_comment, () => ToggleIndicator(false));
	}

	protected override void SetNormalStyle()
	{
		base.SetNormalStyle();
		// Only alpha is cleared, so the background goes transparent but keeps the hover colour's
		// RGB.
		background.backgroundColor.a = 0;
		sizeLabel.labelColor = normalLabelColor;
	}

	protected override void SetHoverStyle()
	{
		base.SetHoverStyle();
		background.backgroundColor = hoverBackgroundColor;
		sizeLabel.labelColor = hoverLabelColor;
	}

	void ToggleIndicator(bool enable)
	{
		// The icon and the indicator are always shown one at a time.
		pdfImg.setEnabled(!enable);
		indicator.setEnabled(enable);
	}
}
