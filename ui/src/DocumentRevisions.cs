/*
 * Screen listing a sheet's revisions. Show fills in the title and a tab-separated line for each
 * revision, newest first, then switches the feature state to the revisions screen. State changes
 * minimise or restore the screen, and the close button reverts to the previous state.
 */
using System.Linq;
using System.Text;
using application.logic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// The revisions of a sheet (DOCUMENT_REVISIONS_SCREEN): the project revisions that changed it,
/// newest first, with their number, date, author and description.
/// </summary>
public sealed class DocumentRevisions : Screen5
{
	public static DocumentRevisions Instance { get { return Singleton<DocumentRevisions>.Instance; } }

	[SerializeField] private Text titleText;
	[SerializeField] private Text revisionsText;
	[SerializeField] private Button closeButton;

	protected override void Awake()
	{
		base.Awake();
		if (closeButton != null)
			closeButton.onClick.AddListener(() => Singleton<FeaturesController>.Instance.RevertState());
	}

	protected override void Start()
	{
		base.Start();
		// Starts minimised until a state change to its own screen restores it.
		Minimized = true;
	}

	public void Show(Sheet sheet)
	{
		// A null sheet leaves the text, the title and the current state unchanged.
		if (sheet == null)
			return;
		if (titleText != null)
			titleText.text = DocumentHelper.GetFullName(sheet);
		var text = new StringBuilder();
		foreach (var revision in sheet.Revisions().OrderByDescending(r => r.number))
		{
			// Each line holds the number, the local creation time and the author, plus the
			// description only when it is present. For example, a revision with no description
			// yields three tab-separated fields.
			text.AppendFormat("{0}\t{1}\t{2}", revision.number, revision.created.ToLocalTime(), revision.author);
			if (!string.IsNullOrEmpty(revision.description))
				text.Append('\t').Append(revision.description);
			text.AppendLine();
		}
		if (revisionsText != null)
			revisionsText.text = text.ToString();
		// Set after the text is built, so the state change that restores the screen shows filled
		// content.
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.DOCUMENT_REVISIONS_SCREEN;
	}

	protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// Message and modal boxes open over this screen without minimising it. Any other target
		// minimises it unless that target is this screen.
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			return;
		Minimized = to != ScreensEnum.DOCUMENT_REVISIONS_SCREEN;
	}
}
