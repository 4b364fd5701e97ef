/*
 * Builds a project with two PDF sheets, opens it and switches to the 2D sheets gallery through
 * OpenGallery, then drives the gallery as a user would: filter panel, typed filter text, double
 * click, and export through the file dialog. Sheets walks the gallery's document tree and keeps
 * only file nodes, Shown turns the unfiltered ones into a sorted, comma-joined string of names,
 * and Row reaches a sheet's list row through a non-public property. The dialog test sets
 * EVVIREL_DIALOG_PATH itself and clears it again, so no path is left set for later steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using aux;
using Daltalia.Localization;
using ralveto;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The sheets gallery of a project with two PDF sheets
	/// (added with Prj4_AddSheet), and the file dialogs (the stand-in answers with EVVIREL_DIALOG_PATH).
	/// </summary>
	public class SheetsTests
	{
		[Fact]
		public void SheetsGallery_ListsTheSheets_TypedTextNarrows_FullViewOpens()
		{
			InViewer.Run(viewer =>
			{
				DocumentsGallery gallery = OpenGallery(viewer);
				// Shown sorts by name, so the result does not depend on the order the sheets were
				// added or listed.
				Assert.Equal("Ground floor, Roof", Shown(gallery));

				// in a language that translates them, the filter panel's overlay values show their translation
				LocalizationImpl.Instance.Language("German").dictionary[UserText.HasOverlayKey] = "Mit Overlay";
				// The German entry is written before the language switch and before the filter
				// panel opens, so the panel's items are built with the translated text.
				SettingsService.Instance.CurrentSettings.CurrentLanguage = settings.SupportedLanguageEnum.German;
				ViewerProject.Click(Parts.Get<ui5.ButtonToggle5>(gallery, "toggleFiltersBtn"));
				viewer.Frames(5);
				var overlay = UnityEngine.Object.FindObjectsOfType<SheetFilterCategoryView>().Single(view => view.name == UserText.OverlayFilterKey);
				ViewerProject.Click(Parts.Get<ui5.ButtonToggle5>(overlay, "expandCollapseButton"));
				viewer.Frames(20);
				// Only HasOverlayKey has a German entry here, so the other value stays "No
				// Overlay"; sorting makes the string independent of the order FindObjectsOfType
				// returns.
				Assert.Equal("Mit Overlay, No Overlay", string.Join(", ", UnityEngine.Object.FindObjectsOfType<SheetFilterItemView>()
					.Select(view => Parts.Get<UnityEngine.UI.Text>(view, "nameText").text).OrderBy(text => text)));

				// The input field must be active for the typed keys to reach it; lowercase "roof"
				// still matching "Roof" is part of what is checked.
				gallery.filterInput.TextField.ActivateInputField();
				viewer.Type("roof");
				viewer.Frames(20);
				Assert.Equal("Roof", Shown(gallery));

				// Raises the row's double-click event directly rather than simulating two clicks.
				Row(gallery, "Roof").doubleClickBtn.onDoubleClick.Invoke();
				viewer.Frames(30);
				// the full view opens; the renderer stand-in can't parse the PDF, which the full view reports
				Assert.Contains(viewer.Log, l => l.EndsWith("SHEETS_GALLERY_SCREEN => SHEET_FULLVIEW_SCREEN"));
				Assert.Contains(viewer.Log, l => l.EndsWith("=> MEASSAGE_BOX"));
			});
		}

		[Fact]
		public void FileDialog_AnswersWithTheSetPath_CancelledWhenUnset()
		{
			InViewer.Run(viewer =>
			{
				DocumentsGallery gallery = OpenGallery(viewer);
				// The export mode's apply button, taken once and invoked twice below: first with
				// no path, then with a folder.
				var export = Parts.Get<UnityEngine.UI.Button>(gallery, "applyModeBtn");
				gallery.filterInput.TextField.ActivateInputField();
				viewer.Type("roof");
				viewer.Frames(20);
				ViewerProject.Click(Parts.Get<ui5.ButtonToggle5>(gallery, "exportBtn"));
				viewer.Frames(5);
				// With export mode on, a click on the only row left after filtering selects it for
				// export.
				Row(gallery, "Roof").clickAreaBtn.onClick.Invoke();
				viewer.Frames(5);

				// With no path set the dialog answers False with an empty path, and the gallery
				// must stay put without entering the progress screen.
				Environment.SetEnvironmentVariable("EVVIREL_DIALOG_PATH", null);
				export.onClick.Invoke();
				viewer.Frames(10);
				Assert.Contains("native filedialog result: False, path: ", viewer.Log);
				Assert.Equal(application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);
				Assert.DoesNotContain(viewer.Log, l => l.EndsWith("SHEETS_GALLERY_SCREEN => PROGRESS_SCREEN"));

				string folder = Path.Combine(Application.temporaryCachePath, "exported");
				// The folder must exist before it is given as the dialog's answer.
				Directory.CreateDirectory(folder);
				Environment.SetEnvironmentVariable("EVVIREL_DIALOG_PATH", folder);
				try
				{
					export.onClick.Invoke();
					viewer.Frames(60);
				}
				finally
				{
					// Cleared in finally so a failed step cannot leave the path set for other
					// tests in the same process.
					Environment.SetEnvironmentVariable("EVVIREL_DIALOG_PATH", null);
				}
				Assert.Contains("native filedialog result: True, path: " + folder, viewer.Log);
				// the export runs in the progress screen and comes back (the renderer stand-in renders no PDF page)
				Assert.Contains(viewer.Log, l => l.EndsWith("SHEETS_GALLERY_SCREEN => PROGRESS_SCREEN"));
				Assert.Equal(application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);
				Assert.True(viewer.Exceptions.Count == 0, string.Join("\n\n", viewer.Exceptions));
			});
		}

		/// <summary>A project with the PDF sheets Plans/Ground floor and Plans/Roof, opened, its sheets gallery shown (2D mode).</summary>
		static DocumentsGallery OpenGallery(InViewer viewer)
		{
			string path = ViewerProject.Make();
			string files = Path.Combine(Application.temporaryCachePath, "files");
			Directory.CreateDirectory(files);
			File.WriteAllBytes(Path.Combine(files, "thumb.png"), new Texture2D(8, 8).EncodeToPNG());
			// Only a PDF header line and end marker, just enough to be stored as a sheet file.
			File.WriteAllText(Path.Combine(files, "plan.pdf"), "%PDF-1.4\n%%EOF\n");
			// The using block closes the project before the viewer opens the same folder.
			using (Project project = Project.OpenOrCreateFolderStorage(path))
				foreach (string sheet in new[] { "Ground floor", "Roof" })
					Assert.NotNull(project.Prj4_AddSheet(new List<string> { "Plans", sheet }, Path.Combine(files, "thumb.png"), Path.Combine(files, "plan.pdf"), 0, null, 0));
			ViewerProject.Open(viewer, path);

			ViewerProject.Click(Parts.Get<ui.common.ToggleButton>(viewer.Find<SuperTopToolbar>(), "mode2d"));
			viewer.Frames(30);
			Assert.Equal(application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);
			return Singleton<DocumentsGallery>.Instance;
		}

		static List<DocumentNode> Sheets(DocumentsGallery gallery)
		{
			var nodes = new List<DocumentNode>();
			// RunAction visits every node in the tree; the "Plans" folder node is skipped because
			// only isFile nodes are kept.
			Parts.Get<DocumentFolder>(gallery, "tree").RunAction(node => { if (node.isFile) nodes.Add(node); });
			return nodes;
		}

		static string Shown(DocumentsGallery gallery)
		{
			return string.Join(", ", Sheets(gallery).Where(node => !node.isFiltered).Select(node => node.name).OrderBy(name => name));
		}

		/// <summary>The row that shows the sheet in the gallery's list.</summary>
		static DocumentItemView Row(DocumentsGallery gallery, string sheet)
		{
			DocumentNode node = Sheets(gallery).First(n => n.name == sheet);
			// View1 is a non-public instance property, so it is read through reflection.
			return (DocumentItemView)typeof(DocumentNode).GetProperty("View1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(node);
		}
	}
}
