/*
 * Drives the projects gallery screen. It keeps an edit mode and a single element showing its menu
 * in step with the element models' state flags, and it follows the loaded project by focusing that
 * project's element. It also rebuilds the gallery when the user ticket or network connection
 * changes. Start wires the controller events, while OnEnable and OnDisable add and remove the
 * connection, project and ticket handlers. ProcessStateChanging decides, for each screen
 * transition, whether to show this screen, route through login or profile, or minimize it at once
 * or after a short delay.
 */
using System;
using System.Linq;
using UnityEngine;
using iGUI;
using amazon.lib;
using aux;
using application.logic;
using ui.common;

using ralveto;
namespace ui.screens.gallery.mvc {
	public sealed class ProjectsScreen : GalleryScreen {
		[SerializeField] private ToggleButton	editButton;
		[SerializeField] private Area			storageFilter;
		[SerializeField] private iGUIElement	mainToolbar;
		[SerializeField] private iGUIElement	galleryMiddle;

		/// <summary>
		/// Screen-wide edit flag, changed through AreElementsInEditMode so the element flags, the
		/// toggle button and the toolbar stay in step.
		/// </summary>
		private bool					_areElementsInEditMode	= false;
		private ProjectElementModel	 _editedElement;
		[SerializeField] private ProjectFilters	filter;
	
		protected override bool ToolbarPassivity
		{
			set
			{
				// Extends the base passivity to the storage filter, so it is locked together with
				// the toolbar while editing.
				base.ToolbarPassivity = value;
				this.storageFilter.Passive = value;
			}
		}

		private bool AreElementsInEditMode
		{
			get
			{
				return this._areElementsInEditMode;
			}
			set
			{
				// Repeated assignments are skipped, so elements are not walked and the edited
				// element is not reset when nothing changed.
				if (this._areElementsInEditMode == value)
					return;

				this._areElementsInEditMode = value;

				this.editButton.CurrentState = !this._areElementsInEditMode ? ToggleButton.ToggleMode.NORMAL : ToggleButton.ToggleMode.ACTIVATED;
			
				// Non-project elements are ignored. Entering edit mode sets Edit on each element,
				// and leaving clears both Edit and Menu, so a state of Edit|Menu|Loaded becomes
				// Loaded.
				this.Controller.ForEach((element) => {
					var projectElement = element as ProjectElementModel;
					if (projectElement == null)
						return;
					if (this._areElementsInEditMode) {
						projectElement.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Edit;
					} else {
						projectElement.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Edit & ~ProjectElementModel.ProjectElementStateEnum.Menu;
					}
				});
				this.ToolbarPassivity = this._areElementsInEditMode;
				// Any open menu is dropped on both entering and leaving edit mode, through the
				// EditedElement setter.
				this.EditedElement = null;
			}
		}

		public ProjectElementModel 	EditedElement
		{
			get
			{
				return this._editedElement;
			}

			set
			{
				// Moves the Menu flag: the previous element loses it before the new one gains it,
				// so through this setter at most one element carries Menu, and assigning null just
				// clears it.
				if (this._editedElement == value)
					return;
				if (this._editedElement != null){
					this._editedElement.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Menu;
				}

				this._editedElement = value;

				if (this._editedElement != null){
					this._editedElement.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Menu;
				}
			}
		}
		/// <summary>
		/// True only for an element that passes the controller filter and whose project is a valid
		/// cloud project, while the last web check reported a connection.
		/// </summary>
		private bool DetermineShowLogAbility(GalleryElementModel item) {
			ProjectElementModel elem = item as ProjectElementModel;
			if (elem == null || !this.Controller.HasBeenPassedFilter(elem))
				return false;

			if (!elem.Project.IsCloud || !elem.Project.IsValidCloud || !Web.LastConnected)
				return false;

			return true;
		}
		protected override void	Start()
		{
			base.Start();
			this.filterRequestManager.ConnectRequest(this.filter);
			this.editButton.clickCallback += () => {
				this.AreElementsInEditMode = !this.AreElementsInEditMode;
			};
		
			// When the screen is minimized it leaves edit mode and drops its elements and search
			// text; restoring does nothing here.
			this.OriginalStateChanged += (minimized) => {
				if (!minimized)
					return;

				this.AreElementsInEditMode = false;
				this.Controller.Clear();
				this.ClearSearch();
			};

			this.Controller.OnElementWasAdded += this.ProjectElementWasAdded;
			// A change to the focused element is handled like a focus change.
			this.Controller.OnElementWasChanged += (element) => {
				if (element == this.Controller.FocusedItem)
					this.OnFocusedItemWasChangedHandler(element);
			};
			this.Controller.OnFocusedItemWasChanged  += this.OnFocusedItemWasChangedHandler;
			this.Controller.OnFocusedItemWillShow += this.OnFocusedItemWasChangedHandler;
			this.Controller.OnFocusedItemWillHide += this.OnFocusedItemWasChangedHandler;

			this.OnFocusedItemWasChangedHandler(this.Controller.FocusedItem);
		}
		protected override void OnEnable()
		{
			base.OnEnable();

			// On iPhone the close button is disabled while no project is loaded, and
			// LoadedProjectChanged keeps this updated.
			if(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer) {
				this.closeButton.Passive = LoadedProject.Instance == null;
			}

			this.editButton.CurrentState = !this.AreElementsInEditMode ? ToggleButton.ToggleMode.NORMAL : ToggleButton.ToggleMode.ACTIVATED;

			// Removed again in OnDisable, so these handlers run only while the screen is enabled.
			Web.OnConnectionChanged += this.InternetConnectionChanged;
			LoadedProject.OnProjectWasChanged += this.LoadedProjectChanged;
			RevisionControl.Instance.TicketChanged += this.CurrentUserChanged;

			// Focuses the element of the project that is already loaded.
			this.LoadedProjectChanged(LoadedProject.Instance);
		}
		protected override void OnDisable()
		{
			base.OnDisable();

			Web.OnConnectionChanged	-= this.InternetConnectionChanged;
			if ( RevisionControl.Instance != null ) {
				RevisionControl.Instance.TicketChanged -= this.CurrentUserChanged;
			}
			if ( ProjectOpener.Instance != null ) {
				LoadedProject.OnProjectWasChanged -= this.LoadedProjectChanged;
			}
		}
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			// Message and modal boxes leave this screen as it is.
			if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

			if (to == ScreensEnum.PROJECTS_GALLERY_SCREEN) {
				// No slide-in when coming back from the progress or modal screen; any other source
				// slides in from the bottom.
				this.AnimationType = (from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.MODAL_SCREEN) ? ui.common.Screen.AnimationEnum.NONE : ui.common.Screen.AnimationEnum.FROM_BOTTOM;

				if (RevisionControl.Instance.NeedAuthorization) {
					// After login, shows this screen if it is still the current state, otherwise
					// switches to it.
					System.Action onLogin = delegate() {
						if (FeaturesController.Instance.CurrentState == ScreensEnum.PROJECTS_GALLERY_SCREEN) {
							this.StopAllCoroutines();
							this.Minimized = false;
						} else {
							FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
						}
					};
					
					LoginScreen.Instance.CallAgainIfAuthorized(onLogin);

					// Enterprise hosts on Windows try single sign-on credentials and log in with
					// them directly.
					if (vim.HostApp.IsEnterprise)
					if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor) {
						string email, password;
						if (services.SSO.Auth(out email, out password))
							LoginScreen.Instance.Login(email, password);
					}
				}
				else if (vim.HostApp.IsEnterprise && vim.UserInfo.CurrentUser.pending) {
					ProfileScreen.Instance.Minimized = false;
				} else {
					// Stopping coroutines cancels a pending MinimizeWithDelay from an earlier
					// switch to the progress or modal screen, which would otherwise hide the
					// screen right after it is shown.
					this.StopAllCoroutines();
					this.Minimized = false;
				}
			}
			else
			if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN) {
				// Minimizes after 0.3 seconds rather than at once; showing the screen again first
				// cancels it.
				var temp = this.MinimizeWithDelay(0.3f);
				this.StartCoroutine(temp);
			}
			else {
				this.Minimized = true;
			}
		}
		// Data controller handlers
		private void OnFocusedItemWasChangedHandler(GalleryElementModel to)
		{
		}
		private void ProjectElementWasAdded(GalleryElementModel e){
			var projectElement = e as ProjectElementModel;
			if (projectElement == null)
				return;

			// A loaded element takes focus when nothing is focused, and a loaded cloud element
			// takes it even from an existing focus, so the last loaded cloud element added wins.
			if (this.Controller.FocusedItem == null || projectElement.Project.IsCloud) {
				if(projectElement.ProjectElementState.Has(ProjectElementModel.ProjectElementStateEnum.Loaded)) 
					this.Controller.FocusedItem	= projectElement;
			}


			// New elements adopt the screen's current edit mode.
			if (this.AreElementsInEditMode){
				projectElement.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Edit;
			}else{
				projectElement.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Edit;
			}
		}
		private void CurrentUserChanged(ITicket ticket){
			if (this.Visible)
				this.Controller.Rebuild();
		}
		private void InternetConnectionChanged(bool connected)
		{
			// Only regaining a connection triggers a rebuild, and only while visible.
			if (connected && this.Visible)
				this.Controller.Rebuild();
		}
		private void LoadedProjectChanged(ralveto.Project project){
			if(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer) {
				this.closeButton.Passive = project == null;
			}

			// With no loaded project, an empty id is passed to FocusElement.
			string id = project == null ? string.Empty : ProjectHelper.Id(project); 
			this.Controller.FocusElement(id);
		}
		protected override void Quit () {
			// With a project open, returns to the previous screen state; without one, quits the
			// app.
			if(LoadedProject.Instance != null) {
				FeaturesController.Instance.RevertState ();
			}
			else {
				Platform.Quit();
			}
		}
		private void ShowProjects()
		{
			this.Controller.Filter = this.filterRequestManager;

			this.Builder = this.galleryBuilder;

			this.mainToolbar.setEnabled(true);
			this.galleryMiddle.setEnabled(true);
			if (this.Controller.FocusedItem == null)
			{
				var id = ProjectHelper.Id(LoadedProject.Instance);
				if (this.Controller.FocusElement(id))
				{
					this.Controller.CenterTheFocusedItem();
					this.OnFocusedItemWasChangedHandler(this.Controller.FocusedItem);
				}
			}
		}
	}
}
