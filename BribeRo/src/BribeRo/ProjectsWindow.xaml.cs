/*
 * Shows a list of projects and reports the user's choice exactly once through the callback passed
 * to Init. Init fills the category filter and binds the shared Projects collection to the list
 * with a filter and a sort. It then subscribes to the RevisionControl added, changed and deleted
 * events, which add, replace or remove rows, and requests the project list. Preview images are
 * loaded lazily for each project, either from a download for valid cloud projects or from the
 * local file on a background worker, and are cached by reference. The window only closes once an
 * OnWindowClosed handler exists or close() is called.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using amazon.lib;
using ralveto;
using vim;
using ProjectItem = amazon.lib.RevisionControl.ProjectItem;
using Worker = amazon.lib.RevisionControl.Worker;
namespace BribeRo
{
	public partial class ProjectsWindow : Window
	{
		/// <summary>
		/// Invoked from OnClosed; while it is null, OnWindowClosing cancels any close not made
		/// through close().
		/// </summary>
		public Action OnWindowClosed;

		public Projects projects = new Projects();
		/// <summary>
		/// Set by close() so that OnWindowClosing lets the close through even when no
		/// OnWindowClosed handler is registered.
		/// </summary>
		private bool forceClose;
		/// <summary>
		/// Decoded preview images keyed by project reference, filled by the completion callbacks in
		/// projectPreviewRequest and not cleared in this class; a failed load leaves no entry, so
		/// the next request tries again.
		/// </summary>
		private Dictionary<ProjectReference, BitmapImage> projectsPreviewCache = new Dictionary<ProjectReference, BitmapImage>();
		/// <summary>
		/// Default icon, created on the first preview request and returned while a preview is
		/// loading or unavailable.
		/// </summary>
		private BitmapImage bitmapProjectPreviewErr;

		public ProjectsWindow()
		{
			this.InitializeComponent();
			App.SetWindowIco(this);

			Closing += OnWindowClosing;
		}

		public void close()
		{
			forceClose = true;
			Close();
		}

		private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// After select_ok or cancel_Click remove select_WindowClosed, this handler may be null
			// again, and then only close() can shut the window.
			if(!forceClose && OnWindowClosed == null) 
			{
				e.Cancel = true;
			}
		}

		protected override void OnClosed(EventArgs e) 
		{
			if(App.THIS != null)
			{
				// Pending preview callbacks compare themselves against App.THIS.projectsWindow, so
				// clearing it makes them drop results meant for this closed window.
				App.THIS.projectsWindow = null;
				if(OnWindowClosed != null)
					OnWindowClosed();
			}
			base.OnClosed(e);
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
		}

		private void Window_Initialized(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Exact reference equality is tried first; if nothing matches and the reference has a
		/// non-empty bucket name, the first row with the same bucket name is returned. For example,
		/// two references that differ elsewhere but share bucket X map to the same row. Returns -1
		/// when neither test matches.
		/// </summary>
		public int projectsIndexOf(ProjectReference item)
		{
			for(int i=0; i<projects.Count; ++i)
			{
				if(projects[i].Reference.Equals(item))
					return i;
			}
			
			if(!string.IsNullOrEmpty(item.BucketName))
			{
				for(int i=0; i<projects.Count; ++i)
				{
					if(object.Equals(projects[i].Reference.BucketName, item.BucketName))
						return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Adds only projects that projectsIndexOf cannot find, so repeated notifications do not
		/// create duplicate rows.
		/// </summary>
		private void OnProjectsListAdded(List<ProjectItem> list)
		{
			foreach(var item in list)
			{
				int indx = projectsIndexOf(item.Reference);
				if(indx < 0)
				{ // not found
					projects.Add(new UIProjectItem(item));
				}
			}
		}

		/// <summary>
		/// Replaces the row in place with a fresh UIProjectItem so its position is kept; projects
		/// not yet listed are ignored rather than added.
		/// </summary>
		private void OnProjectsListChanged(List<ProjectItem> list)
		{
			foreach(var item in list)
			{
				int indx = projectsIndexOf(item.Reference);
				if(indx >= 0)
				{
					projects[indx] = new UIProjectItem(item);
		}
			}
		}

		/// <summary>
		/// Removes at most one row for each deleted project: the row that projectsIndexOf finds.
		/// </summary>
		private void OnProjectsListDeleted(List<ProjectItem> list)
		{
			foreach(var item in list)
			{
				int indx = projectsIndexOf(item.Reference);
				if(indx >= 0)
				{
					projects.RemoveAt(indx);
				}
			}
		}

		/// <summary>
		/// Returns null for a null project or one with no small local preview stream; otherwise
		/// returns a byte array the length of that stream, filled from it.
		/// </summary>
		private static byte[] GetPreviewBytesFromLocalProject(Project project)
		{
			if(project == null)
				return null;

			using(var stream = project.Prj4_GetLocalPreviewSmallStream()) {
				if(stream == null)
					return null;

				var bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);
				return bytes;
			}
		}

		/// <summary>
		/// A cached image is returned at once. Otherwise a load starts and the default icon is
		/// returned; when the load finishes, the image is cached and the row is reinserted so the
		/// list rebuilds it and the next request hits the cache. Valid cloud projects with a
		/// preview link use the cached download. Every other project, including an invalid cloud
		/// one, opens its local file on a background worker. A valid cloud project with no link
		/// gets the default icon and nothing is cached.
		/// </summary>
		public BitmapImage projectPreviewRequest(ProjectItem p)
		{
			if(projectsPreviewCache.ContainsKey(p.Reference))
				return projectsPreviewCache[p.Reference];

			if(bitmapProjectPreviewErr == null)
				bitmapProjectPreviewErr = new BitmapImage(new Uri("pictures/project_def_icon.png", UriKind.Relative));

			if(p.IsCloud && p.IsValidCloud)
			{
				if(!string.IsNullOrEmpty(p.SmallPreviewLink))
				{
					// bitmap stays null until the download call returns, which lets the callback
					// tell whether it ran synchronously inside that call or later.
					BitmapImage bitmap = null;
					Web.RequestCachedDowloadUrl(p.SmallPreviewLink, (Result res, String path) => {
						// Ignores results that arrive after this window was closed or replaced.
						if(!ReferenceEquals(this,  App.THIS.projectsWindow))
							return;

						if(res == Result.Ok && !string.IsNullOrEmpty(path)) 
						{
							BitmapImage item;
							if(projectsPreviewCache.ContainsKey(p.Reference)) {
								item = projectsPreviewCache[p.Reference];
							}
							else {
								item = App.BitmapImageFromFile(path);
								projectsPreviewCache[p.Reference] = item;
							}
							if(bitmap == null)
							{ // sync
								// Synchronous completion hands the image back to the caller
								// through the captured variable.
								bitmap = item;
							}
							else
							{ // async
								int indx = projectsIndexOf(p.Reference);
								if(indx >= 0) { // trigger REFRESH
									var item2 = projects[indx];
									// Removing the item and inserting it again at the same index
									// makes the ObservableCollection raise change events, so the
									// list rebuilds the row.
									projects.RemoveAt(indx);
									projects.Insert(indx, item2);
								}
							}
						}
					}, false, null);

					// Non-null here only after a synchronous success; otherwise bitmap becomes the
					// default icon, and that also marks any later callback as asynchronous.
					if(bitmap != null)
					{ //sync success
						return bitmap;
					}
					
					bitmap = bitmapProjectPreviewErr;
				}
			}
			else
			{ // local prj4
				var backgroundWorker = new System.ComponentModel.BackgroundWorker();
				// Opens the project off the calling thread; any exception while opening or reading
				// yields a null result, so nothing is cached.
				backgroundWorker.DoWork += (object sender, DoWorkEventArgs e) => {
					string path = e.Argument.ToString();
					try{
						using(var prj = Project.Open(path, null, true, false)) {
							e.Result = GetPreviewBytesFromLocalProject(prj);
						}
					}
					catch {
						e.Result = null;
					}
				};
				// Read before the worker starts and passed as its argument; DoWork gets it back
				// through e.Argument.
				var filePath = p.Reference.FilePath;
				backgroundWorker.RunWorkerCompleted += (sender, e) => {
					if(!ReferenceEquals(App.THIS.projectsWindow, this))
						return;
					try{
						if(e.Result != null)
						{
							// Keeps an image that another request already cached, then refreshes
							// the row the same way as the download path; exceptions in this block
							// are swallowed.
							if(!projectsPreviewCache.ContainsKey(p.Reference))
							{
								var bytes = (byte[])e.Result;
								var item = App.BitmapImageFromByteArray(bytes);
								projectsPreviewCache[p.Reference] = item;
							}

							int indx = projectsIndexOf(p.Reference);
							if(indx >= 0) { // trigger REFRESH
								var item2 = projects[indx];
								projects.RemoveAt(indx);
								projects.Insert(indx, item2);
							}
						}
					}
					catch {} // ignore exception
				};
				backgroundWorker.RunWorkerAsync(filePath);
			}

			return bitmapProjectPreviewErr;
		}	

		/// <summary>
		/// A row is accepted only if it passes both the selected category and the title text.
		/// Category index 0 means active (neither archived nor suspended), 1 active cloud not in
		/// local storage, 2 non-cloud, 3 active cloud in local storage, and 4 archived or suspended
		/// cloud; any other index applies no category test.
		/// </summary>
		private bool lstProjects_Filter(object item)
		{
			ProjectItem p = item as ProjectItem;
			if(p == null)
				return false;

			int i = lstProjects_CategoryFilter.SelectedIndex;
			// Enterprise lists omit the shared-location entry, so their Inactive entry sits at
			// index 3; incrementing i maps it to case 4, for example selected 3 becomes i = 4.
			if(HostApp.IsEnterprise && i >= 3)
				++i; // no shared location entry in the list
			switch(i)
			{
			case 0:
				if(p.CloudArchived||p.CloudSuspended) 
					return false;
				break;
			case 1:
				if(p.CloudArchived || p.CloudSuspended) 
					return false;
				if(!p.IsCloud || p.Reference.IsLocalStorage) 
					return false;
				break;
			case 2:
				if(p.IsCloud) 
					return false;
				break;
			case 3:
				if(p.CloudArchived || p.CloudSuspended) 
					return false;
				if(!(p.IsCloud && p.Reference.IsLocalStorage)) 
					return false;
				break;
			case 4:
				if(!(p.IsCloud && (p.CloudArchived||p.CloudSuspended))) 
					return false;
				break;
			}

			// Case-insensitive substring match; an empty filter or a project with no title passes.
			string str = lstProjects_TitleFilter.Text;
			if(!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(p.Title))
			{
				if(p.Title.IndexOf(str, StringComparison.InvariantCultureIgnoreCase)<0)
				{
					return false;
				}
			}

			return true;
		}

		private void lstProjects_CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(lstProjects != null && lstProjects.ItemsSource != null)
			{
				// The view does not re-filter by itself when these controls change, so Refresh
				// runs lstProjects_Filter over every item again.
				CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
			}
		}

		private void lstProjects_TitleFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(lstProjects != null && lstProjects.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
			}
		}

		private void lstProjects_TitleFilter_remove_Click(object sender, RoutedEventArgs e)
		{
			if(lstProjects_TitleFilter != null)lstProjects_TitleFilter.Text = null;

			if(lstProjects != null && lstProjects.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
			}
		}

		private void CollectionViewSource_ProjectsFilter(object sender, FilterEventArgs e)
		{
			var item = e.Item as ProjectItem;
			if(item != null)
			{
				e.Accepted = false;
			}
		}

		private void lstProjects_recent_Checked(object sender, RoutedEventArgs e)
		{
			if(lstProjects != null && lstProjects.ItemsSource != null)
			{
				ListCollectionView view = CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) as ListCollectionView;
				view.SortDescriptions.Clear();
				// Linked projects first, then the most recently modified; the names must match
				// properties on the items.
				view.SortDescriptions.Add(new SortDescription("IsLinked", ListSortDirection.Descending));
				view.SortDescriptions.Add(new SortDescription("Modified", ListSortDirection.Descending));
			}
		}

		private void lstProjects_byname_Checked(object sender, RoutedEventArgs e)
		{
			if(lstProjects != null && lstProjects.ItemsSource != null)
			{
				ListCollectionView view = CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) as ListCollectionView;
				view.SortDescriptions.Clear();
				view.SortDescriptions.Add(new SortDescription("IsLinked", ListSortDirection.Descending));
				// Linked projects first, then alphabetical by title.
				view.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
			}
		}

		private void lstProjects_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			lstProjects_OpOpen(sender);
		}

		private void lstProjects_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
				lstProjects_OpOpen(sender);
		}

		/// <summary>
		/// Shared by the double-click and Enter handlers; only a selected item that is a
		/// ProjectItem is reported.
		/// </summary>
		private void lstProjects_OpOpen(object sender)
		{
			ListBox lb = sender as ListBox;
			if(lb != null && lb.SelectedItem != null)
			{
				var item = lb.SelectedItem as RevisionControl.ProjectItem;
				if(item != null)
				{
					select_ok(item);
				}
			}
		}

		/// <summary>
		/// Undoes the three event subscriptions made in Init; every path that reports a result
		/// calls it first.
		/// </summary>
		private void select_end()
		{
			RevisionControl.OnProjectsListAdded -= OnProjectsListAdded;
			RevisionControl.OnProjectsListChanged -= OnProjectsListChanged;
			RevisionControl.OnProjectsListDeleted -= OnProjectsListDeleted;
		}

		/// <summary>
		/// The caller's callback from Init. It is set to null before it is invoked, so only one of
		/// select_ok, cancel_Click or select_WindowClosed reports, with (item, true), (null, false)
		/// or (null, null) respectively.
		/// </summary>
		Action<ProjectItem, bool?> select_answer;

		/// <summary>
		/// Without this call the list has no source or filter, and, unless OnWindowClosed is set
		/// elsewhere, the user cannot close the window.
		/// </summary>
		public void Init(Action<ProjectItem, bool?> answer)
		{
			select_answer = answer;

			lstProjects_CategoryFilter.Items.Clear();
			lstProjects_CategoryFilter.Items.Add(LocResources.Resources.Active); // "Active projects"

			lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Cloud);                           // cloud
			lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Local);                           // local 
			// Leaving this entry out for enterprise shifts the later indexes; lstProjects_Filter
			// compensates for that.
			if(!HostApp.IsEnterprise)
				lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_SharedLocation);       // shared location

			lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Inactive); // "Inactive projects"
			lstProjects_CategoryFilter.SelectedIndex=0;


			// One collection instance is given to the resource, the CollectionViewSource and the
			// list, so the event handlers' edits reach every view.
			var cvs = (CollectionViewSource)Resources["cvsProjects"];
			this.Resources["projects"] = this.projects;
			cvs.Source = this.projects;
			this.lstProjects.ItemsSource = this.projects;

			var view = CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) as ListCollectionView;
			view.Filter = lstProjects_Filter;
			// Setting false and then true makes Checked fire even if the button was already
			// checked, so the default recent sort is always applied.
			lstProjects_recent.IsChecked = false;
			lstProjects_recent.IsChecked = true;

			// Subscribed before the list request is made; select_end removes these handlers again.
			RevisionControl.OnProjectsListAdded += OnProjectsListAdded;
			RevisionControl.OnProjectsListChanged += OnProjectsListChanged;
			RevisionControl.OnProjectsListDeleted += OnProjectsListDeleted;




			var wrk = RevisionControl.Request_GetProjectsList(UserInfo.CurrentTicket);
			projects_progress.Visibility = Visibility.Visible;
			// The progress indicator stays visible until the request's worker reports OnEnded.
			wrk.OnEnded += (Worker w) => {
				projects_progress.Visibility = Visibility.Hidden;
			};

			sing0.updateProperties();

			// Once registered, OnWindowClosed is non-null, so the user can close the window and
			// that close is reported as (null, null).
			this.OnWindowClosed+=this.select_WindowClosed;
		}

		private void select_ok(ProjectItem projectItem)
		{
			if(select_answer != null)
			{
				// Detached first so that a later window close does not report a second time.
				this.OnWindowClosed-=this.select_WindowClosed;
				select_end();
				
				Action<ProjectItem, bool?> answer = select_answer;
				select_answer=null;
				answer(projectItem, true);
			}
		}

		private void ok_Click(object sender, RoutedEventArgs e)
		{
			// ok
			if(lstProjects != null && lstProjects.SelectedItem != null)
			{
				var item = lstProjects.SelectedItem as RevisionControl.ProjectItem;
				if(item != null)
				{
					select_ok(item);
				}
			}
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			//cancel
			if(select_answer != null)
			{
				this.OnWindowClosed-=this.select_WindowClosed;
				select_end();
				
				Action<ProjectItem, bool?> answer = select_answer;
				select_answer=null;
				answer(null, false);
			}
		}

		private void select_WindowClosed()
		{
			if(select_answer != null)
			{
				this.OnWindowClosed-=this.select_WindowClosed;
				select_end();

				Action<ProjectItem, bool?> answer = select_answer;
				select_answer=null;
				answer(null, null);
			}
		}
	}
}
