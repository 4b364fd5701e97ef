using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aux;
using ralveto;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>The issue tracker on a project that holds issues.</summary>
	public class IssueTrackerTests
	{
		[Fact]
		public void IssueTracker_ListsFiltersAndShowsTheSelectedIssue()
		{
			InViewer.Run(viewer =>
			{
				string path = ViewerProject.Make();
				var clash = new vim.Marker.Clash(new vim.SMarker.Clash { name = "Beam/Duct", test = "Structure vs MEP", guid = "c1" }, new List<vim.SMarker.Selection>());
				var railing = ViewerProject.Issue("Missing railing");
				ViewerProject.WriteIssues(path, ViewerProject.Issue("Beam clash", clash: clash), railing,
					ViewerProject.Issue("Old crack", vim.Marker.StatusEnum.Closed));
				// a markup sent with a text in one post (Markers2.Send: one time for both)
				Assert.True(vim.Marker.api.OpenProject(new ProjectReference(path), null, false, false, false).IsOk);
				byte[] jpg = new Texture2D(8, 8).EncodeToJPG();
				var post = new List<vim.Marker.Comment> { new vim.Marker.MarkupsComment("ann@example.com", new List<vim.Marker.Markup>(),
					vim.Marker.BaseAttachmentComment.Mime[1], jpg.Length, "snapshot", new MemoryStream(jpg), new MemoryStream(jpg)),
					new vim.Marker.TextComment("ann@example.com", "see the markup") };
				vim.Marker.api.UpdateCreatedTime(post);
				vim.Marker.api.AddComments(railing, post);
				vim.Marker.api.FlushCache(null, true);
				vim.Marker.api.CloseProject();
				ViewerProject.Open(viewer, path);

				ViewerProject.Click(Parts.Get<ui.common.ToggleButton>(viewer.Find<SuperTopToolbar>(), "modeIssueTracker"));
				viewer.Frames(10);
				var tracker = Singleton<IssueTrackerScreen>.Instance;
				var guiMarkers = Singleton<GUIMarkers>.Instance;
				Func<string> shown = () => string.Join(", ", guiMarkers.markersList.GetList().Where(m => !m.isFiltered).Select(m => m.markerComponent.data.Title).OrderBy(t => t));
				Assert.True(tracker.Visible);
				Assert.Equal("Beam clash, Missing railing", shown()); // "Current issues" at first

				var presets = Parts.Get<List<MarkerRadioFilter>>(Parts.Get<ComplexToggleFilters>(guiMarkers.markerFilters, "thisFilter").radioFilters, "radioFilters");
				ViewerProject.Click(Parts.Get<iGUI.iGUIElement>(Parts.Get<iGUIToggleButtonController>(presets[3], "toggle"), "area")); // Closed issues
				viewer.Frames(5);
				Assert.Equal("Old crack", shown());
				ViewerProject.Click(Parts.Get<iGUI.iGUIElement>(Parts.Get<iGUIToggleButtonController>(presets[4], "toggle"), "area")); // Current issues
				viewer.Frames(5);

				var search = Parts.Get<SimpleFilterViewImpl>(guiMarkers, "filterInput").TextField;
				search.focus();
				viewer.Type("rail");
				Assert.Equal("Missing railing", shown());
				search.Value = string.Empty;
				viewer.Frames(20); // the list lays its rows out five times a second

				var beam = guiMarkers.markersList.GetList().First(m => m.markerComponent.data.Title == "Beam clash");
				ViewerProject.Click(Parts.Get<ui.common.Area>(beam.view, "areaButton"));
				viewer.Frames(10);
				Assert.Equal("Beam clash", guiMarkers.selectedMarker.markerComponent.data.Title);
				var chat = Singleton<GUIMarkerChat>.Instance;
				Assert.True(Singleton<ClashToolbar>.Instance.Visible);

				// the info, chat and filters buttons open their panels beside the list, then close them; the buttons follow
				var animation = guiMarkers.GetComponent<GUIMarkersAnimation>();
				var panels = new Dictionary<GUIMarkersAnimation.ePanel, Func<bool>>
				{
					{ GUIMarkersAnimation.ePanel.INFO, () => guiMarkers.markerInfo.IsVisible }, { GUIMarkersAnimation.ePanel.CHAT, () => chat.IsVisible },
					{ GUIMarkersAnimation.ePanel.FILTERS, () => guiMarkers.markerFilters.container.enabled },
				};
				foreach (bool open in new[] { true, false })
				{
					foreach (var panel in panels)
					{
						Assert.NotEqual(open, panel.Value());
						var button = Parts.Get<ui.common.ToggleButton2>(guiMarkers, panel.Key.ToString().ToLower() + "Button");
						ViewerProject.Click(Parts.Get<ui.common.Element>(button, open ? "clickerOn" : "clickerOff"));
						viewer.Frames(5);
						Assert.Equal(open, animation.IsVisible(panel.Key) && panel.Value());
						Assert.Equal(open, button.IsOn);
					}
					Assert.Equal(open ? 4 : 1, animation.VisiblePanelsCount());
					if (!open)
						continue;
					// the opened chat shows the selected issue's comment
					Assert.Same(beam.markerComponent, chat.markerComponent);
					Assert.Equal(1, Parts.Get<System.Collections.IList>(chat, "orderedComments").Count); // "check Beam clash"
				}

				// the markup of a post stands alone in the chat, as a markup element; the post's text follows it
				ViewerProject.Click(Parts.Get<ui.common.Area>(guiMarkers.markersList.GetList().First(m => m.markerComponent.data.Title == "Missing railing").view, "areaButton"));
				ViewerProject.Click(Parts.Get<ui.common.Element>(Parts.Get<ui.common.ToggleButton2>(guiMarkers, "chatButton"), "clickerOn"));
				viewer.Frames(10);
				var unions = Parts.Get<System.Collections.IList>(chat, "orderedComments").Cast<object>().ToList();
				Assert.Equal(new[] { 1, 1, 1 }, unions.Select(u => Parts.Get<System.Collections.IList>(u, "msgs").Count));
				Assert.NotNull(unions[1].GetType().GetProperty("markupElement").GetValue(unions[1]));

				// with no signed-in user whose plan has issues the attachments gallery stays closed (Markers2.IsMarkersEnabled)
				ViewerProject.Click(Parts.Get<object>(Parts.Get<IssueTrackerToolbar>(tracker, "toolbar"), "attachesButton"));
				viewer.Frames(5);
				Assert.Equal(application.logic.ScreensEnum.SCENE_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);
				Assert.True(viewer.Exceptions.Count == 0, string.Join("\n\n", viewer.Exceptions));
			});
		}
	}

	/// <summary>
	/// A local project that a test makes in the viewer's cache folder, with issues written by vim.Marker's API, opened as
	/// the start opens a passed project; and the user's click on an element of either GUI kit.
	/// </summary>
	static class ViewerProject
	{
		public static string Make()
		{
			string path = Path.Combine(Application.temporaryCachePath, "site");
			ViewerStart.DemoProject.Make(path);
			return path;
		}

		public static vim.Marker Issue(string title, vim.Marker.StatusEnum status = vim.Marker.StatusEnum.Open, vim.Marker.Clash clash = null)
		{
			return new vim.Marker("ann@example.com", null, null, clash: clash) { Title = title, Status = status };
		}

		/// <summary>Writes the issues, each with a comment, to the markers cache the viewer reads for the project.</summary>
		public static void WriteIssues(string path, params vim.Marker[] issues)
		{
			var api = vim.Marker.api;
			Assert.True(api.OpenProject(new ProjectReference(path), null, false, false, false).IsOk);
			foreach (var issue in issues)
			{
				api.Add(issue);
				api.AddComments(issue, new List<vim.Marker.Comment> { new vim.Marker.TextComment("ann@example.com", "check " + issue.Title) });
			}
			api.FlushCache(null, true);
			api.CloseProject();
		}

		/// <summary>Opens the project as Platform.OpenPassedProject does and waits for its 3D scene; what the start logged before is let go.</summary>
		public static void Open(InViewer viewer, string path)
		{
			viewer.Frames(5);
			Singleton<ProjectOpener>.Instance.Open(Path.GetFileName(path), new ProjectReference(path));
			Assert.True(viewer.FramesUntil(() => viewer.Log.Any(l => l.Contains("=> SCENE_SCREEN"))));
			viewer.Frames(30);
			viewer.Exceptions.Clear();
		}

		/// <summary>A click on an element: an Area's own click, an iGUI element's click callback, a uGUI button's onClick.</summary>
		public static void Click(object element)
		{
			var area = element as ui.common.Area;
			if (area != null)
			{
				area.FireOnClick();
				return;
			}
			var callback = element.GetType().GetField("clickCallback");
			if (callback != null)
				((Delegate)callback.GetValue(element)).DynamicInvoke(element);
			else
				((Component)element).GetComponentInChildren<UnityEngine.UI.Button>(true).onClick.Invoke();
		}
	}
}
