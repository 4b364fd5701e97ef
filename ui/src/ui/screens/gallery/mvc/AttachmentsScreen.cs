/*
 * Attachments gallery screen, reached through a singleton. It extends the image gallery and reacts
 * to screen transitions by choosing an animation, resetting and minimizing itself. Awake registers
 * IsLogicStateChangeValid with FeaturesController. Quit raises restrictStateChange only around
 * RevertState, so while that call runs the validator rejects a jump from the gallery to the full
 * view. Group delete stays unavailable throughout.
 */
using aux;

using ui.common;


namespace ui.screens.gallery.mvc
{
	public sealed class AttachmentsScreen : ImageGalleryScreen
	{
		public static AttachmentsScreen Instance { get { return aux.Singleton<AttachmentsScreen>.Instance; } }
		#region [ private fields ]

		/// <summary>
		/// True only while Quit runs RevertState; IsLogicStateChangeValid reads it to veto one
		/// transition during that window.
		/// </summary>
		private bool restrictStateChange;
		
		#endregion

		#region [ constructor ]

		public AttachmentsScreen () : base ()
		{
		}

		#endregion

		#region [ new methods ]

		protected override void Awake ()
		{
			
			base.Awake ();
			
			deleteGroupButton.setEnabled (false);

			Singleton<application.logic.FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
		}

		protected override void ProcessStateChanging (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			// Message boxes, modal boxes and the progress screen leave animation, reset and
			// minimized state untouched.
			if (
				to == application.logic.ScreensEnum.MEASSAGE_BOX ||
				to == application.logic.ScreensEnum.MODAL_BOX
			)
				return;

			if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
				return;

			// Examples: going to ATTACHMENT_FULL_VIEW gives NONE; going to any other non-gallery
			// screen gives MINIMIZATION; entering the gallery from the gallery, progress or full
			// view gives NONE; entering it from anywhere else gives MINIMIZATION.
			AnimationType
				= to == application.logic.ScreensEnum.ATTACHMENT_FULL_VIEW ?
				  AnimationEnum.NONE				:
				  to   != application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN ?
					   AnimationEnum.MINIMIZATION	:
					   	  from == application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN ||
					   	  from == application.logic.ScreensEnum.PROGRESS_SCREEN ||
					   	  from == application.logic.ScreensEnum.ATTACHMENT_FULL_VIEW ?
						     AnimationEnum.NONE			:
						     AnimationEnum.MINIMIZATION;

			if (
				from  == application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN ||
				from  == application.logic.ScreensEnum.ATTACHMENT_FULL_VIEW
			)
			{
				// Moving between the gallery and its full view keeps the screen's state; leaving
				// both for a third screen resets it.
				if (
					to != application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN &&
					to != application.logic.ScreensEnum.ATTACHMENT_FULL_VIEW
				)
					ResetScreen ();
			}

			Minimized = to != application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
			
			// Restores the builder's empty message whenever the gallery becomes active again.
			if (!Minimized)
				Controller.EmptyGalleryMessage = Builder.NoElementsMessage;
		}

		private bool IsLogicStateChangeValid (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			if (
				restrictStateChange &&
				from == application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN &&
				to == application.logic.ScreensEnum.ATTACHMENT_FULL_VIEW
			)
				return false;

			return true;
		}

		protected override void RefreshGroupActions (int count)
		{
			exportGroupButton.Blocked = count == 0;
			// Delete is blocked for any count, matching the disabled button set in Awake; export
			// is blocked only when nothing is counted.
			deleteGroupButton.Blocked = true;
		}

		protected override void Quit ()
		{
			restrictStateChange = true;
			Singleton<application.logic.FeaturesController>.Instance.RevertState ();
			restrictStateChange = false;
		}
		#endregion
	}
}
