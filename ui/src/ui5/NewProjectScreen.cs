/*
 * Runs the dialog that creates a new project or, when ProjectToUpload is set, uploads an existing
 * one, with a choice of cloud, shared location or local publishing and full or view-only content.
 * The chosen destination and content type are kept in PlayerPrefs. Each model change raises
 * OnModelWasChanged, which redraws the view through Refresh. The create button goes straight to
 * ProcessProject, or for a shared location first through the settings panel, whose accept event
 * then calls ProcessProject. ProcessProject either requests project creation or runs an upload
 * iterator under the progress screen, and both paths end in one callback that opens the result or
 * shows an error.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

using application.logic;
using aux;
using iGUI;
using services;
using vim;

namespace ui5
{
	[RequireComponent(typeof(FilteredScrollPickLicense))]
	public class NewProjectScreen : Screen5 
	{
		/// <summary>
		/// Values are cast to int and used both as radio item ids and as saved preferences. None
		/// marks an unset state. A missing preference reads as 0 from PlayerPrefs.GetInt, so the
		/// first start selects Cloud.
		/// </summary>
		enum PublishToEnum
		{
			None = -1,
			Cloud = 0,
			SharedLocation = 1,
			Local = 2,
		}

		/// <summary>
		/// Same int mapping as PublishToEnum; a missing preference reads as 0, which selects
		/// FullScene.
		/// </summary>
		enum WhatToUploadEnum
		{
			None = -1,
			FullScene = 0,
			ViewOnly = 1,
		}

		[SerializeField] Button close = null;
		[SerializeField] RawImageAnimation indicator = null;
		[SerializeField] Text messageText = null;
		[SerializeField] Button createProjectButton = null;
		[SerializeField] Text createProjectButtonTitle = null;
		[SerializeField] Text titleElement = null;

		bool _isBackgroundTaskInProgress = false;
		/// <summary>
		/// The indicator animation starts or stops only when the flag actually changes.
		/// </summary>
		public bool IsBackgroundTaskInProgress
		{
			get {return _isBackgroundTaskInProgress;}
			set
			{
				if (_isBackgroundTaskInProgress == value)
					return;
				_isBackgroundTaskInProgress = value;
				if (_isBackgroundTaskInProgress)
					indicator.Play();
				else
					indicator.Stop();
			}
		}

		public NewProjectScreen()
		{
		}

		const string NewProjectScreenPublishToKey = "NewProjectScreenPublishToKey";
		const string NewProjectScreenWhatToUploadKey = "NewProjectScreenWhatToUpload";
		[SerializeField] InputField projectNameElement = null;
		[SerializeField] RadioGroup5 publishToGroup = null;
		[SerializeField] GameObject localRadioItem = null;
		[SerializeField] GameObject shareRadioItem = null;
		[SerializeField] CanvasGroup whatToUploadBlocker = null;
		[SerializeField] RadioGroup5 whatToUploadGroup = null;

		[SerializeField] CanvasGroup licenseListBlocker = null;
		[SerializeField] SharedLocationSettings sharedLocationSettings = null;
		[SerializeField] CanvasGroup allBlocker = null;

		NewProjectScreen.PublishToEnum _publishTo = NewProjectScreen.PublishToEnum.None;

		WhatToUploadEnum _whatToUpload = WhatToUploadEnum.None;
		string _projectName = string.Empty;

		event System.Action OnModelWasChanged = delegate{};
		void FierOnModelWasChanged()
		{
			OnModelWasChanged();
		}

		ralveto.Project _projectToUpload;
		public ralveto.Project ProjectToUpload
		{
			get {return _projectToUpload;}
			set
			{
				if (_projectToUpload == value)
					return;
				_projectToUpload = value;

				// Setting a project switches the dialog into upload mode and takes the name from
				// the project title. Local publishing is hidden for uploads, so a Local or None
				// destination is replaced by Cloud without a second event, and one notification
				// follows for all of it.
				_projectName = (null == _projectToUpload) ? string.Empty : _projectToUpload.Title;
				if (_publishTo == PublishToEnum.Local || _publishTo == PublishToEnum.None)
				{
					if (null != _projectToUpload)
						PublishToSilent = PublishToEnum.Cloud;
				}

				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// Stores and persists the destination without raising the change event, for callers that
		/// notify on their own.
		/// </summary>
		PublishToEnum PublishToSilent
		{
			get {return _publishTo;}
			set
			{
				if (_publishTo == value)
					return;
				_publishTo = value;
				int valueToSave = (int)_publishTo;
				PlayerPrefs.SetInt(NewProjectScreenPublishToKey, valueToSave);
			}
		}

		PublishToEnum PublishTo
		{
			get {return PublishToSilent;}
			set
			{
				if (PublishToSilent== value)
					return;
				PublishToSilent = value;
				FierOnModelWasChanged();
			}
		}

		WhatToUploadEnum WhatToUpload
		{
			get {return _whatToUpload;}
			set
			{
				// Each accepted value, including the one restored at Start, is written back to
				// PlayerPrefs before listeners are notified.
				if (WhatToUpload == value)
					return;
				_whatToUpload = value;
				int valueToSave = (int)_whatToUpload;
				PlayerPrefs.SetInt(NewProjectScreenWhatToUploadKey, valueToSave);
				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// True for local or unset destinations. In that case the upload-content and license
		/// controls are blocked and no license is needed.
		/// </summary>
		bool IsCloudSettingsBlocked {get {return PublishTo == PublishToEnum.Local || this.PublishTo == PublishToEnum.None;}}

		string ProjectName
		{
			get {return _projectName;}
			set
			{
				if (_projectName == value)
					return;
				// Null becomes the empty string, which keeps the create button disabled in
				// Refresh.
				_projectName = (null == value) ? string.Empty : value;
				FierOnModelWasChanged();
			}
		}

		void ProcessProject()
		{
			// Shared completion for both creation and upload. It first clears the busy indicator
			// and unblocks the dialog. On success it opens the project, passing !isNewProject to
			// mark an upload. Errors go to Trace.Error, which reaches ReceiveMessage while the
			// screen is shown.
			System.Action<amazon.lib.ResultInfo, ralveto.Project, bool> answer = 
				delegate(amazon.lib.ResultInfo info, ralveto.Project project, bool isNewProject)
			{
				IsBackgroundTaskInProgress = false;
				allBlocker.interactable = true;
									
				amazon.lib.Result result = info.res;
				if (amazon.lib.Result.Success == result)
				{
					ProjectOpener projectOpener = Singleton<ProjectOpener>.Instance;
					projectOpener.OnCreatedProject(project, !isNewProject);
				}
				else if (amazon.lib.Result.ErrorTooManySharesPerHour == result)
					Trace.Error(NetworkHelper.ToMessage(result));
				else if (amazon.lib.Result.ErrorGeoLicense == result)
					Trace.Error(NetworkHelper.ToMessage(result));
				else if (amazon.lib.Result.ErrorProjectMaxCapacity == result)
					Trace.Error(NetworkHelper.ToMessage(result));
				else if (amazon.lib.Result.ErrorProjectNameAlreadyExists == result)
				{
					// Name errors add the server's extra info to the message.
					string message = NetworkHelper.ToMessage(result, info.info);
					Trace.Error(message);
				} 
				else if (amazon.lib.Result.ErrorProjectNameInvalid == result)
				{
					string message = NetworkHelper.ToMessage(result, info.info);
					Trace.Error(message);
				}
				else
				{
					UnityEngine.Debug.LogWarning("ProcessProject: " + result + " isNewProject: " + isNewProject);

					// Results not listed above show the server info after the generic error text,
					// or a generic creation message when no info came back.
					string message = string.IsNullOrEmpty(info.info) ? 
						UserText.CantCreateNewProject : string.Format("{0} {1}", UserText.Error, info.info);
					Trace.Error(message);
				}
			};	

			IsBackgroundTaskInProgress = true;
			allBlocker.interactable = false;
			messageText.text = string.Empty;

			// Shared location counts as cloud publishing here; it differs only by a non-empty
			// shared_location_path.
			bool isCloudPublishing = (PublishTo != PublishToEnum.Local) && (PublishTo != PublishToEnum.None);

			amazon.lib.RevisionControl.CreateProjectParams createProjectParams =
				new amazon.lib.RevisionControl.CreateProjectParams();
			createProjectParams.name = ProjectName;
			createProjectParams.is_cloud = isCloudPublishing;
			// Local projects are always full scenes, and the what-to-upload choice applies only to
			// cloud or shared destinations. Example: Local with ViewOnly selected still sends
			// is_full_scene as true.
			createProjectParams.is_full_scene = !isCloudPublishing || (WhatToUpload == WhatToUploadEnum.FullScene);
			createProjectParams.license = licensesController.Model.CurrentLicense;
			createProjectParams.shared_location_path 
				= (PublishTo != PublishToEnum.SharedLocation) ? string.Empty : sharedLocationSettings.SharedLocationPath;

			RevisionControl.MarkesrApi_FlushCache(ProjectToUpload);

			if (null == _projectToUpload)
			{
				// project_type stays local unless is_cloud is set. In that case a non-empty shared
				// path gives shared_location, and an empty one gives cloud.
				string publishMode = "local";
				if (createProjectParams.is_cloud)
					publishMode = string.IsNullOrEmpty(createProjectParams.shared_location_path) ? "cloud" : "shared_location";

				string sceneType = createProjectParams.is_full_scene ? "full" : "view_only";
				Dictionary<string, string> statParams = new Dictionary<string, string>()
				{
					{"project_type", publishMode},
					{"scene_type", sceneType},
				};

				Statistics.AddStat(StatActionType.CreateNewBlankProject, statParams);
				amazon.lib.RevisionControl.Prj4_RequestCreateProject(createProjectParams, 
				                                                     delegate(amazon.lib.ResultInfo info, ralveto.Project prj) 
				{ 
					answer(info, prj, true); 
				});
			}
			else
			{
				string publishMode = "local";
				if (createProjectParams.is_cloud)
					publishMode = string.IsNullOrEmpty(createProjectParams.shared_location_path) ? "cloud" : "shared_location";

				string sceneType = createProjectParams.is_full_scene ? "full" : "view_only";
				Dictionary<string, string> statParams = new Dictionary<string, string>()
				{
					{"project_type", publishMode},
					{"scene_type", sceneType},
				};

				Statistics.AddStat(StatActionType.ProjectUpload, statParams);

				ralveto.ProgressAsync processAsync = new ralveto.ProgressAsync(
					(ralveto.ProgressAsyncInterface prs) => { }
					// This is a workaround to avoid cancelled request on 
					// deleting of ProccessAsync at the end of method
					);
				// UploadFileImpl is an iterator, so the upload request is not sent here but on the
				// progress screen's first step through it.
				IEnumerable<float> enumerator = this.UploadFileImpl(createProjectParams, processAsync,
                    (amazon.lib.ResultInfo info, ralveto.Project prj) => { answer(info, prj, false); });
                // Runs when the user closes the progress screen: the request is cancelled and the
                // feature state returns to this screen.
                System.Func<MessageBoxWindow.UserDecisionEnum, bool> process 
					= delegate(MessageBoxWindow.UserDecisionEnum result) 
				{
					processAsync.CancelRequest();
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
					return false;
				};

				ui.screens.ProgressScreen.OperationName = string.Format(UserText.UploadProjectOnTheCloud, ProjectName);
				ui.screens.ProgressScreen.Information = string.Format(UserText.progressBarPrepare, string.Empty);
                ui.screens.ProgressScreen.Run(enumerator, process, finishAction:null, isCloseButtonEnabled:true);
			}
		}

		/// <summary>
		/// Starts the upload on first enumeration, then yields the latest progress reported through
		/// processAsync until the finish callback runs. The callback passes the result on before
		/// the loop ends.
		/// </summary>
		IEnumerable<float> UploadFileImpl(amazon.lib.RevisionControl.CreateProjectParams projectParams,
			ralveto.ProgressAsync processAsync, System.Action<amazon.lib.ResultInfo, ralveto.Project> answer)
		{
			float progress = 0.0f;
			processAsync.update += delegate(ralveto.ProgressAsyncInterface context)
			{
				progress = context.Get();
			};

			bool isCompleted = false;
			{
				System.Action<amazon.lib.ResultInfo, ralveto.Project> onFinishUploading = 
					delegate(amazon.lib.ResultInfo info, ralveto.Project project)
				{
					isCompleted = true;
					answer(info, project);
				};

				DorviLin.ViewerMaster.instance.RequestUploadProject(projectParams, 
				                  ProjectToUpload, onFinishUploading, processAsync);

				ui.screens.ProgressScreen.Information = UserText.OperationUploading;
				// Each step yields whatever progress the update handler stored last. The loop
				// stops on the first step after the finish callback has set isCompleted.
				while (!isCompleted)
				{
					Singleton<ProjectOpener>.Instance.UpdateProgress();

					yield return progress;
				}
			}
		}

		#region Unity
		protected override void Awake()
		{
			base.Awake();

			close.onClick.AddListener(() => 
			{
				Singleton<FeaturesController>.Instance.RevertState();
			});

			createProjectButton.onClick.AddListener(HandleCreateProject);
			sharedLocationSettings.OnSharedLocationPathAccepted += ProcessProject;
			sharedLocationSettings.OnVisibleWasChanged += delegate(bool visible) 
			{
				allBlocker.interactable = !visible;
			};

			// Error and warning receivers are attached only while the screen is shown, so messages
			// raised elsewhere while it is hidden do not land here. Showing refreshes the view,
			// focuses the name field and checks licenses. Hiding clears the message and closes the
			// shared location panel.
			AnimationFinished += delegate
			{
				if (Minimized)
				{
					Trace.ErrorReceiver -= ReceiveMessage;
					Trace.WarningReceiver -= ReceiveMessage;
				}
				else
				{
					Trace.ErrorReceiver += ReceiveMessage;
					Trace.WarningReceiver += ReceiveMessage;
				}

				if (!this.Minimized)
				{
					Refresh();
					SetFocus();
					RefreshUserTeam();
				}
				else
				{
					this.ResetView();
				}
			};

			// Radio item ids equal the enum values, so the cast maps a selection straight onto the
			// model.
			publishToGroup.OnSelectedItemChanged += delegate 
			{
				PublishTo = (PublishToEnum)publishToGroup.SelectedItemId;
			};

			whatToUploadGroup.OnSelectedItemChanged += delegate 
			{
				WhatToUpload = (WhatToUploadEnum)whatToUploadGroup.SelectedItemId;
			};

			projectNameElement.onValueChanged.AddListener(HandleProjectNameWasChanged);
			OnModelWasChanged += Refresh;
		}

		protected override void Start()
		{
			base.Start();
			// Restores the saved choices; a missing key gives 0, which means Cloud and FullScene.
			this.PublishTo = (PublishToEnum)PlayerPrefs.GetInt(NewProjectScreenPublishToKey);
			this.WhatToUpload = (NewProjectScreen.WhatToUploadEnum)PlayerPrefs.GetInt(NewProjectScreenWhatToUploadKey); 
			licensesController.Initialize();
			licensesController.Model.OnRequestWasSend += delegate() 
			{
				this.messageText.text = string.Empty;
				// The license list is usable only with a valid license model and a cloud or shared
				// destination.
				this.licenseListBlocker.interactable = licensesController.Model.IsValid && !IsCloudSettingsBlocked;				
			};
			licensesController.Model.OnModelWasChanges += delegate() 
			{
				Refresh();
			};

			// The screen starts hidden, and ProcessStateChanging shows it.
			Minimized = true;
		}

		void ResetController()
		{
			this.ResetModel();
			this.ResetView();
		}

		void ResetModel()
		{
			// Clearing ProjectToUpload puts the dialog back into creation mode for the next
			// opening.
			ProjectToUpload = null;
			licensesController.ResetModel();
		}

		void ResetView()
		{
			this.messageText.text = string.Empty;
			sharedLocationSettings.Visible = false;
		}

		void RefreshLayout()
		{
			this.titleElement.text = (null != _projectToUpload) ? UserText.UploadToCloudWindowTitle : UserText.CreateProjectWindowTitle;
			this.createProjectButtonTitle.text = (null != _projectToUpload) ? UserText.UploadOnTheCloudTitle : UserText.CreateTitle;
			// Local publishing is offered only when creating, and shared location only on desktop
			// player builds.
			this.localRadioItem.SetActive((null == ProjectToUpload));
			this.shareRadioItem.SetActive(Application.platform == RuntimePlatform.OSXPlayer 
			                              || Application.platform == RuntimePlatform.WindowsPlayer);
		}

		void RefreshUserTeam()
		{
			// Without a signed-in user, the license list stays blocked and no license refresh is
			// requested.
			licenseListBlocker.interactable = !this.IsCloudSettingsBlocked && (null != UserInfo.CurrentUser);
			if (null == UserInfo.CurrentUser)
				return;
			if (!licensesController.Model.IsValid)
				licensesController.RefreshModel();
		}

		void Refresh()
		{
			// Skipped while hidden; AnimationFinished calls Refresh again when the screen appears.
			if (!this.Visible)
				return;

			this.RefreshLayout();
			projectNameElement.text = this.ProjectName;
			// Example: a Local destination with the name A enables the button without any license,
			// while a Cloud destination also needs a valid license model.
			this.createProjectButton.interactable = 
				!string.IsNullOrEmpty(ProjectName) && (!this.IsCloudSettingsBlocked ? licensesController.Model.IsValid : true);
			this.publishToGroup.SelectedItemId = (int)this.PublishTo;
			this.whatToUploadBlocker.interactable = !IsCloudSettingsBlocked;
			this.whatToUploadGroup.SelectedItemId = (int)WhatToUpload;
			licenseListBlocker.interactable = !IsCloudSettingsBlocked && (null != UserInfo.CurrentUser);
			licensesController.RefreshView();
		}

		void SetFocus()
		{
			projectNameElement.ActivateInputField();
		}

		void HandleProjectNameWasChanged(string value)
		{
			this.ProjectName = value;
		}

		void HandleCreateProject()
		{
			// A shared location needs a path first; the panel's accept event then calls
			// ProcessProject.
			if (PublishTo == PublishToEnum.SharedLocation)
			{
				ShowSharedLocationSettings();
				return;
			}

			ProcessProject();
		}

		void ShowSharedLocationSettings()
		{
			sharedLocationSettings.Visible = true;
		}

		/// <summary>
		/// Messages go to the shared location panel while it is open and to the dialog's message
		/// text otherwise; the title is not used.
		/// </summary>
		void ReceiveMessage(string message, string title)
		{
			if (sharedLocationSettings.Visible)
				sharedLocationSettings.Message = message;
			else
				messageText.text = message;
		}
		#region ui5.Screen5
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Message and modal boxes leave this screen as it is.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			{
				return;
			}

			if (to == ScreensEnum.NEW_PROJECT_SCREEN) 
			{
				// Returning from the progress screen or a modal screen skips the opening
				// animation.
				AnimationType = (from != ScreensEnum.PROGRESS_SCREEN && from != ScreensEnum.MODAL_SCREEN)
					? InitialAnimationType 
						: AnimationEnum.NONE;

				if (Singleton<RevisionControl>.Instance.NeedAuthorization)
				{
					// Runs after a successful login. It shows the screen if the state is still
					// this one; otherwise it sets the state again, so this method runs once more.
					System.Action repeat = delegate
					{
						if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
						{
							this.StopAllCoroutines();
							Minimized = false;
						}
						else
							Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
					};

					Singleton<ui.screens.LoginScreen>.Instance.CallAgainIfAuthorized(repeat);

					// Enterprise desktop builds try single sign-on credentials and log in with
					// them automatically.
					if (HostApp.IsEnterprise)
					{
						if (Application.platform == RuntimePlatform.OSXPlayer 
						    || Application.platform == RuntimePlatform.WindowsPlayer)
						{
							string email, password;
							if (SSO.Auth(out email, out password))
								Singleton<ui.screens.LoginScreen>.Instance.Login(email, password);
						}
					}
				}
				else
				{
					// An enterprise user whose pending flag is set is sent to the profile screen
					// instead of this dialog.
					if (HostApp.IsEnterprise
					    && UserInfo.CurrentUser.pending)
					{
						Singleton<ui.screens.ProfileScreen>.Instance.Minimized = false;
					}
					else
					{
						// Stopping coroutines cancels any delayed minimize started when a progress
						// or modal screen opened.
						this.StopAllCoroutines();
						Minimized = false;
					}
				}
			}
			else if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN)
			{
				// The screen hides after a short delay, not at once, when a progress or modal
				// screen opens over it.
				IEnumerator minimize = MinimizeWithDelay(0.3f);
				this.StartCoroutine(minimize);
			}
			else
			{
				// Any other state hides the screen and resets the model and view, which also
				// leaves upload mode.
				Minimized = true;
				this.ResetController();
			}
		}
		#endregion
		#endregion
		[SerializeField] licenses.LicensesController licensesController = null;
	}
}
