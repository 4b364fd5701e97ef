/*
 * Base screen for project editing views. Animation events drive the appear and disappear hooks,
 * which toggle interaction on the screen's CanvasGroup. The title follows project changes, and an
 * indicator shows background work. ProcessStateChanging shows the screen when the controller moves
 * to ScreenState, after authorization when needed, and hides it on other moves except to message
 * and modal boxes. An external panel can be borrowed into a placeholder and later returned to its
 * parent.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using ralveto;
using aux;
using application.logic;

namespace ui5 {
	public abstract class EditProjectScreen : Screen5 {
		[SerializeField] private Button close;
		[SerializeField] private Text projectTitleElement;
		[SerializeField] private RawImageAnimation indicator;
		private bool _isBackgroundTaskInProgress;
		[SerializeField] private CanvasGroup screenCanvasGroup;
		
		/// <summary>
		/// Both the history decision and the show and hide decisions compare against this value.
		/// </summary>
		protected ScreensEnum ScreenState;
		
		public bool IsBackgroundTaskInProgress  
		{
			get { return _isBackgroundTaskInProgress; }
			set {
				if(_isBackgroundTaskInProgress == value)
					return;
				_isBackgroundTaskInProgress = value;
				RefreshIndicator();
			}
		}
		
		public bool IsInteractable 
		{
			get { return screenCanvasGroup.interactable; }
			set {
				if(IsInteractable == value)
					return;
				screenCanvasGroup.interactable = value;
			}
		}
		
		protected override void Awake() 
		{
			base.Awake();
			close.onClick.AddListener(CloseHandler);
			// Interaction is switched off while the screen animates in and back on in DidAppear;
			// ResetView restores it whenever the screen becomes minimized.
			AnimationStarted += () => {
				if(!Minimized) {
					WillAppear();
					RefreshIndicator();
				} else
					WillDisappear();
			};
			AnimationFinished += () => {
				if(!Minimized)
					DidAppear();
				else {
					DidDisappear();
					RefreshIndicator();
				}
			};
			MinimizedWasChanged += (bool minimized) => {
				if(minimized)
					ResetView();
			};
			Singleton<FeaturesController>.Instance.UpdateHistoryValidators += NeedUpdateStateHistory;			
		}
		
		protected override void Start() 
		{
			base.Start();
			LoadedProject.OnProjectWasChanged += RefreshTitle;
			LoadedProject.OnProjectPropertiesWereChanged += RefreshTitle;
			Minimized = true;
		}
		
		protected virtual void WillAppear() 
		{
			IsInteractable = false;
		}
		
		protected virtual void DidAppear() 
		{
			IsInteractable = true;
			Refresh();
		}
		
		protected virtual void WillDisappear()
		{
			IsInteractable = false;
		}
		
		protected virtual void DidDisappear()
		{
			
		}
		
		protected virtual void ResetView() 
		{
			IsInteractable = true;
		}
		
		protected virtual bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to) 
		{
			// Moves to the project settings screens, from PROJECT_SHARE_SETTINGS_SCREEN to
			// PROJECT_OPTIMIZATION_SETTINGS_SCREEN counted by enum order, are left out of history;
			// changing the enum order changes this range.
			if(from != ScreenState) return true; 
			if(to >= ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN && to <= ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN) return false;			
			return true;
		}
		
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) 
		{
			// Moving to a message box or modal box leaves this screen unchanged.
			if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;
			
			if(to == ScreenState) 
			{
				switch(from) 
				{
				case ScreensEnum.PROGRESS_SCREEN:
				case ScreensEnum.MODAL_SCREEN:
				case ScreensEnum.NEW_PROJECT_SCREEN:
					// Returning from a progress, modal or new project screen shows this screen
					// without animation.
					AnimationType = AnimationEnum.NONE;
					break;
				default:
					AnimationType = InitialAnimationType;
					break;
				}
				
				if(Singleton<RevisionControl>.Instance.NeedAuthorization) 
				{
					// Runs after login. If the controller is still on ScreenState it shows the
					// screen; otherwise it sets the controller's state to ScreenState.
					Action callback = () => {
						if(aux.Singleton<FeaturesController>.Instance.CurrentState == ScreenState)
						{
							StopAllCoroutines();
							Minimized = false;
						}
						else
						{
							aux.Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
						}
					};
					Singleton<ui.screens.LoginScreen>.Instance.CallAgainIfAuthorized(callback);
					if(vim.HostApp.IsEnterprise) 
					{
						// On enterprise builds under Windows, SSO credentials are used to log in
						// directly when they are obtained.
						if(Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) 
						{
							string login, password;
							if(services.SSO.Auth(out login, out password))
								Singleton<ui.screens.LoginScreen>.Instance.Login(login, password);
						}
					}
				} 
				else if(vim.HostApp.IsEnterprise && vim.UserInfo.CurrentUser.pending)
					Singleton<ui.screens.ProfileScreen>.Instance.Minimized = false;
				else 
				{
					// StopAllCoroutines cancels a delayed minimize still pending from a previous
					// departure before the screen is shown.
					StopAllCoroutines();
					Minimized = false;
				}
            } 
            else 
            {
				switch(to) 
				{
				case ScreensEnum.PROGRESS_SCREEN:
				case ScreensEnum.MODAL_SCREEN:
				case ScreensEnum.NEW_PROJECT_SCREEN:
					StopAllCoroutines();
					// Leaving for a progress, modal or new project screen starts MinimizeWithDelay
					// with 0.3 instead of minimizing at once.
					IEnumerator coroutine = MinimizeWithDelay(0.3f);
					StartCoroutine(coroutine);
					break;
				default:
					StopAllCoroutines();
					Minimized = true;
					break;
				}
            }
		}
		
		
		
		[SerializeField] private RectTransform _modalityPlaceHolder;
		private Transform _modalityPanelOriginalParent;
		private RectTransform _modalityPanel;
		public RectTransform ModalityPanel 
		{
			get { return _modalityPanel; }
			set {
				if(_modalityPanel == value)
					return;
				// The previous panel goes back to its original parent before a new one is taken.
				if(_modalityPanel != null)
					_modalityPanel.SetParent(_modalityPanelOriginalParent, false);
				_modalityPanel = value;
				if(_modalityPanel != null) 
				{
					_modalityPanelOriginalParent = _modalityPanel.parent;
					// worldPositionStays is false, so the panel keeps its local layout values
					// under the placeholder.
					_modalityPanel.SetParent(_modalityPlaceHolder, false);
				}
			}
		}
		
		protected virtual void Refresh() 
		{
			RefreshIndicator();
			RefreshTitle(LoadedProject.Instance);
		}
		
		protected virtual void RefreshIndicator() 
		{
			if(IsBackgroundTaskInProgress)
				indicator.Play();
			else
				indicator.Stop();
		}
		
		protected virtual void RefreshTitle(Project project) 
		{
			// A null project clears the title.
			projectTitleElement.text = project == null ? string.Empty : project.Title;
		}
		
		protected virtual void CloseHandler() 
		{
            // Closing calls RevertState on the features controller rather than minimizing this
            // screen directly.
            Singleton<FeaturesController>.Instance.RevertState();
		}
	}
}
