/*
 * Shows a confirmation dialog for editing an access level that users are assigned to. The user
 * chooses between saving the edits as a new level (radio item 0) and applying them to the existing
 * level (item 1). The host sets Level and switches IsVisible, which toggles the canvas and runs
 * DidAppear or DidDisappear. Each setter that changes a value calls Refresh, which only draws
 * while the dialog is visible. Proceed reports the choice through OnProceedClicked.
 */
namespace ui5.rightslevel {
	using project.settings;
	using UnityEngine;
	using UnityEngine.UI;

	[System.Serializable]
	class WarningEditController {
		[SerializeField] Canvas canvas;
		[SerializeField] ZText messageElement;
		[SerializeField] RadioGroup5 userChoseGroup;
		[SerializeField] CanvasGroup inputBlocker;
		[SerializeField] InputField newNameElement;
		[SerializeField] ZText titleEditRadioBtnElement;
		[SerializeField] Button proceedElement;
		[SerializeField] Button cancelElement;

		IRightLevel _level;
		string _newName;

		public System.Action<string> OnProceedClicked;
		public System.Action OnCancelClicked;

		/// <summary>
		/// None (-1) means no radio item is selected; Refresh maps it to SelectedItemId -1, New to
		/// 0 and Edit to 1.
		/// </summary>
		UserChoseEnum _userChose = UserChoseEnum.None;

		public void Refresh() {
			if (!IsVisible) { return; }

			string message = aux.UserText.GetLocalizedString("You are about to edit the project level '{0}' which is assigned to {1} people across {2} projects throughout the license.You may probably want to contact your team members and figure out if this doesn't break the workflow. How do you wish to proceed?");
			string levelName = Level == null ? string.Empty : Level.Header.Name;
			int usersNumber = Level == null ? 0 : Level.NumberOfAssignedUsers;
			int projectsNumber = Level == null ? 0 : Level.NumberOfAffectedProjects;
			messageElement.text = string.Format(message, levelName, usersNumber, projectsNumber);

			userChoseGroup.SelectedItemId = UserChose == UserChoseEnum.None ? -1 : UserChose == UserChoseEnum.New ? 0 : 1;

			string title = aux.UserText.GetLocalizedString("Edit '{0}' rights level and apply changes for all users");
			titleEditRadioBtnElement.text = string.Format(title, Level == null ? string.Empty : Level.Header.Name);

			inputBlocker.interactable = UserChose == UserChoseEnum.New;
			newNameElement.text = NewName;

			// Proceed is blocked only when New is chosen and the name is empty.
			proceedElement.interactable = UserChose != UserChoseEnum.New || !string.IsNullOrEmpty(NewName);
		}
		
		public void Initialize() {
			userChoseGroup.OnItemClicked += delegate(RadioGroupItem5 item) {
				// Item 0 means New; any other id means Edit.
				UserChose = item.Id == 0 ? UserChoseEnum.New : UserChoseEnum.Edit;
			};
			newNameElement.onValueChanged.AddListener(UpdateName);
			proceedElement.onClick.AddListener(ProceedHandler);
			cancelElement.onClick.AddListener(CancelHandler);
		}
		private void DidAppear() {
			// Each showing defaults to New. UserChose is not reset on hide, so when it is already
			// New this does not call Refresh.
			UserChose = UserChoseEnum.New;
		}
		private void DidDisappear() {
			Level = null;
		}

		public bool IsVisible {
			get { return canvas.enabled; }
			set {
				if (IsVisible == value) { return; }
				canvas.enabled = value;
				if (IsVisible) { DidAppear(); }
				else { DidDisappear(); }
			}
		}
		public IRightLevel Level {
			get { return _level; }
			set {
				if (_level == value) { return; }
				_level = value;

				// Default new name: an unrenamed level gets " Copy" appended, and a renamed one
				// keeps its pending name. Example: unchanged Viewer gives "Viewer Copy", and
				// Viewer renamed to Reader gives "Reader".
				_newName = _level == null ? string.Empty : _level.HeaderModifieredName == _level.Header.Name ? (_level.HeaderModifieredName + " Copy") : _level.HeaderModifieredName;

				Refresh();
			}
		}

		UserChoseEnum UserChose {
			get { return _userChose; }
			set {
				if (_userChose == value) { return; }
				_userChose = value;
				Refresh();
			}
		}
		string NewName {
			get { return _newName; }
			set { 
				if (_newName == value) { return; }
				_newName = value;
				Refresh();
			}
		}

		void UpdateName(string value) {
			NewName = value;
		}

		void ProceedHandler() {
			if (OnProceedClicked != null) { 
				// An empty string means Edit was chosen, since New can't proceed with an empty
				// name.
				string name = UserChose != UserChoseEnum.New ? string.Empty : NewName;
				OnProceedClicked(name);
			}
		}
		void CancelHandler() {
			if (OnCancelClicked != null) { 
				OnCancelClicked();
			}
		}
		enum UserChoseEnum {
			None = -1,
			New = 0,
			Edit = 1
		}
	}
}
