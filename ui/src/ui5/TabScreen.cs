/*
 * Provides the base for tab pages. Awake finds the page's RectTransform and its parent
 * EditProjectScreen. Between Start and OnDestroy, the page refreshes whenever project properties
 * change. Between ViewWillAppear and ViewWillDisappear, it routes Trace confirmations, warnings
 * and errors to MessageBoxWindow. ApplyChangesProcess hands a background operation to
 * ProgressScreen, and ProcessingProcess keeps the edit screen disabled and reports progress until
 * the operation completes.
 */
using UnityEngine;

using System.Collections.Generic;

using aux;
using application.logic;
using ui.screens;

namespace ui5
{
   /// <summary>
   /// TabScreenAnimation calls the Will and Did pairs around each slide, and Holder is the rect it
   /// reparents and moves.
   /// </summary>
   public interface ITabScreen
   {
      void ViewWillAppear();
      void ViewDidAppear();

      void ViewWillDisappear();
      void ViewDidDisappear();

      RectTransform Holder { get; }

      void Reset();
   }

   [RequireComponent(typeof(RectTransform))]
   public abstract class TabScreen : MonoBehaviour, ITabScreen
   {
      public RectTransform Holder { get; protected set; }

      protected EditProjectScreen Screen { get; private set; }

      /// <summary>
      /// Forwards to the EditProjectScreen found in Awake, so it requires such a parent.
      /// </summary>
      protected virtual bool IsInteractable
      {
         set { Screen.IsInteractable = value; }
         get { return Screen.IsInteractable; }
      }

      /// <summary>
      /// Visibility is judged by whether the nearest parent Canvas is enabled, not by whether the
      /// object is active.
      /// </summary>
      public bool IsVisible
      {
         get
         {
            Canvas canvas = this.GetComponentInParent<Canvas>();

            return canvas != null && canvas.enabled;
         }
      }

      protected virtual void Awake()
      {
         Holder = this.transform as RectTransform;

         Screen = this.GetComponentInParent<EditProjectScreen>();
      }
      protected virtual void Start()
      {
         // Removed again in OnDestroy, so a destroyed tab is no longer refreshed.
         LoadedProject.OnProjectPropertiesWereChanged += OnProjectPropertiesWereChanged;
      }
      protected virtual void OnDestroy()
      {
         LoadedProject.OnProjectPropertiesWereChanged -= OnProjectPropertiesWereChanged;
      }
      private void OnProjectPropertiesWereChanged(ralveto.Project project)
      {
         Refresh();
      }

      /// <summary>
      /// Each subscription here is undone in ViewWillDisappear. An override that skips the base
      /// call leaves these receivers unregistered, and one that skips it in ViewWillDisappear
      /// leaves them attached.
      /// </summary>
      public virtual void ViewWillAppear()
      {
         Trace.ConfermationReceiver += ReceiveConfirmation;
         Trace.ErrorReceiver        += ReceiveError;
         Trace.WarningReceiver      += ReceiveWarning;
      }
      public virtual void ViewDidAppear()
      {

      }
      public virtual void ViewWillDisappear()
      {
         Trace.ConfermationReceiver -= ReceiveConfirmation;
         Trace.ErrorReceiver        -= ReceiveError;
         Trace.WarningReceiver      -= ReceiveWarning;
      }
      public virtual void ViewDidDisappear()
      {

      }
      public virtual void Reset()
      {

      }

      protected virtual void Refresh()
      {
      }

      protected virtual void ApplyChangesProcess(threading.ralvetoAsyncProcess context)
      {
         ralveto.Project project  = LoadedProject.Instance;
         // With no loaded project, the title part is empty. A project titled Demo yields the
         // localized form of: Applying changes to project "Demo".
         string      message  = project == null ? string.Empty : project.Title;
         string      template = UserText.GetLocalizedString("Applying changes to project \"{0}\"");
         message = string.Format(template, message);

         ApplyChangesProcess(context, message);
      }
      protected virtual void ApplyChangesProcess(threading.ralvetoAsyncProcess context, string message)
      {
         if (context == null) return;

         // prepare action
         System.Action  action = () =>
         {
            Singleton<FeaturesController>.Instance.RevertState();
         };
         // The cancel callback always answers false.
         System.Func<MessageBoxWindow.UserDecisionEnum, bool> cancelAction = result => false;

         // prepare process
         ProgressScreen.OperationName = message;
         ProgressScreen.Information = string.Format("");
         // ProcessingProcess is an iterator, so none of its body runs until ProgressScreen starts
         // enumerating it.
         var process = ProcessingProcess(context);
         ProgressScreen.Run(process, cancelAction, action, false);
      }
      /// <summary>
      /// Returns nothing for a null context and leaves the flags untouched in that case. Otherwise,
      /// it yields context.Progress each step until the context reports completion.
      /// </summary>
      protected virtual IEnumerable<float> ProcessingProcess(threading.IAsyncProcess context)
      {
         if (context == null) yield break;

         System.Action finishAction = () =>
         {
            Screen.IsBackgroundTaskInProgress = false;
            IsInteractable      = true;
         };

         // finishAction goes to an ActionDisposer inside a using block, which is disposed when the
         // loop ends or when the enumerator is disposed early.
         using (new ActionDisposer( finishAction ))
         {
            Screen.IsBackgroundTaskInProgress = true;
            IsInteractable = false;

            while (!context.IsCompleted)
            {
               ProgressScreen.Information = context.Information;
               yield return context.Progress;
            }
         }
      }

      protected virtual void ReceiveConfirmation(string message, string okTitle, string cancelTitle, System.Func<bool, bool> action)
      {
         // The user's answer is passed straight to the supplied action, and its return value is
         // discarded.
         Singleton<MessageBoxWindow>.Instance.ShowConfirmation(message, okTitle, cancelTitle, result => action(result));
      }
      protected virtual void ReceiveWarning(string message, string title)
      {
         Singleton<MessageBoxWindow>.Instance.ShowInformation(message);
      }
      protected virtual void ReceiveError(string message, string title)
      {
         Singleton<MessageBoxWindow>.Instance.ShowError(message);
      }
   }
}
