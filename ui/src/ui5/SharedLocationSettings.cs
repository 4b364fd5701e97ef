/*
 * A panel for choosing a shared network folder for new projects, remembered in PlayerPrefs under
 * NewProjectSharedLocationPathKey. A requested path goes through SharedLocationPath, which starts
 * a coroutine that validates it with ValidateUNC. Only an accepted result is stored in
 * SharedLocationPathInternal, whose change event refreshes the label and the OK button. OK saves
 * the path, hides the panel and raises OnSharedLocationPathAccepted, while Cancel and Close only
 * hide it.
 */
using System;
using System.Collections;
using System.IO;
using amazon.lib;
using aux;
using DorviLin;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace ui5
{
	public sealed class SharedLocationSettings : MonoBehaviour
	{
		#region ui
		[SerializeField]
		private Button closeButton;

		[SerializeField]
		private Text pathToSharedLocationFolder;

		[SerializeField]
		private Button browseButton;

		[SerializeField]
		private Button okButton;

		[SerializeField]
		private Button cancelButton;

		[SerializeField]
		private Text message;
		#endregion ui

		private Action<bool> visibleWasChanged;

		public string Message
		{
			get
			{
				return message.text;
			}//get

			set
			{
				message.text = value;
			}//set
		}//prop

		public bool Visible
		{
			get
			{
				return gameObject.activeSelf;
			}//get

			set
			{
				if(gameObject.activeSelf == value)
				{
					return;
				}//if

				gameObject.SetActive(value);

				// Showing the panel clears the old message and redraws it, and listeners hear the
				// new state on either change.
				if(Visible)
				{
					Message = string.Empty;
					Refresh();
				}//if

				if(visibleWasChanged != null)
				{
					visibleWasChanged(Visible);
				}//if
			}//set
		}//prop

		public event Action<bool> OnVisibleWasChanged
		{
			// This is a lock-free add that retries until no other thread has swapped the delegate
			// between the read and CompareExchange; remove works the same way.
			add
			{
				Action<bool> temp;

				do
				{
					temp = visibleWasChanged;
				}
				while(System.Threading.Interlocked.CompareExchange(ref visibleWasChanged, (Action<bool>)System.Delegate.Combine(temp, value), temp) != temp);
			}//add

			remove
			{
				Action<bool> temp;

				do
				{
					temp = visibleWasChanged;
				}
				while(System.Threading.Interlocked.CompareExchange(ref visibleWasChanged, (Action<bool>)System.Delegate.Remove(temp, value), temp) != temp);
			}//remove
		}//event

		public Action OnSharedLocationPathWasChanged;
		public Action OnSharedLocationPathAccepted;

		private string _sharedLocationPath;

		public string SharedLocationPath
		{
			get
			{
				return SharedLocationPathInternal;
			}//get

			private set
			{
				if(SharedLocationPathInternal == value)
				{
					return;
				}//if

				// The new value is not stored here. A running validation coroutine is stopped and
				// one is started for the new value, and the stored path changes only once the
				// validator answers.
				if(routine != null)
				{
					StopCoroutine(routine);
				}//if

				IEnumerator update = UpdatePathToSharedLocationFolder(value);
				routine = StartCoroutine(update);
			}//set
		}//prop

		public const string NewProjectSharedLocationPathKey = "NewProjectSharedLocationPathKey";

		private string SharedLocationPathInternal
		{
			get
			{
				return _sharedLocationPath;
			}//get

			set
			{
				if(_sharedLocationPath == value)
				{
					return;
				}//if

				_sharedLocationPath = value;

				if(OnSharedLocationPathWasChanged != null)
				{
					OnSharedLocationPathWasChanged();
				}//if
			}//set
		}//prop

		private void Awake()
		{
			cancelButton.onClick.AddListener(HandleCancelClick);
			closeButton.onClick.AddListener(HandleCancelClick);
			okButton.onClick.AddListener(HandleOkClick);
			browseButton.onClick.AddListener(HandleBrowseClick);
			// Refresh is hooked before the saved path is requested, so the label shows that path
			// once it is validated. A missing key yields an empty string, which validates to
			// empty.
			OnSharedLocationPathWasChanged += Refresh;
			SharedLocationPath = PlayerPrefs.GetString(NewProjectSharedLocationPathKey);
		}//Function

		private void HandleCancelClick()
		{
			Visible = false;
		}//Function

		private Coroutine routine;

		private IEnumerator UpdatePathToSharedLocationFolder(string value)
		{
			Message = string.Empty;

			yield return new WaitForEndOfFrame();

			bool isDone = false;
			Action<string> answer = delegate(string unc)
			{
				// A non-empty answer must start with two backslashes. For example, offline the
				// value comes back unchanged, so "D:\Projects" is rejected with an error and the
				// stored path stays as it was, while an empty answer clears it.
				if(!string.IsNullOrEmpty(unc) && !unc.StartsWith(@"\\"))
				{
					string message = string.Format(UserText.DirectoryIsNotANetworkPath, value);
					Trace.Error(message);
				}
				else
				{
					SharedLocationPathInternal = unc;
				}//if

				isDone = true;
			};
			ValidateUNC(value, answer);

			// Polls each frame until the validator calls back, then frees routine for the next
			// request.
			while(!isDone)
			{
				yield return new WaitForEndOfFrame();
			}//while

			routine = null;
		}//Function

		private void HandleOkClick()
		{
			PlayerPrefs.SetString(NewProjectSharedLocationPathKey, SharedLocationPath);
			PlayerPrefs.Save();
			Visible = false;

			if(OnSharedLocationPathAccepted != null)
			{
				OnSharedLocationPathAccepted();
			}//if
		}//Function

		private void Refresh()
		{
			pathToSharedLocationFolder.text = SharedLocationPath;
			okButton.interactable = !string.IsNullOrEmpty(SharedLocationPath);
		}//Function

		private void HandleBrowseClick()
		{
			Action<bool, string> answer = delegate(bool approved, string path)
			{
				try
				{
					if(!approved)
					{
						return;
					}//if

					SharedLocationPath = path;
				}
				catch(Exception err)
				{
					string message = string.Format("{0}", err);
					Trace.Error(message);
				}//try-catch
			};

			// The dialog opens in the current folder only if that folder exists on disk.
			string folder = Directory.Exists(SharedLocationPath) ? SharedLocationPath : string.Empty;
			NativeDialogs.OpenSelectFolderDialog(folder, answer);
		}//Function

		public static void ValidateUNC(string value, Action<string> answer)
		{
			if(answer == null)
			{
				return;
			}//if

			// An empty value is handed back as is. With a connected ServiceClient, ViewerMaster
			// validates the value; otherwise it is handed back unchanged.
			if(string.IsNullOrEmpty(value))
			{
				answer(value);
				return;
			}//if

			if(ServiceClient.Singleton != null && ServiceClient.Singleton.IsConnected)
			{
				ViewerMaster.instance.ValidateUNC(value, answer);
			}
			else
			{
				answer(value);
			}//if
		}//Function
	}//Class
}//Namespace
