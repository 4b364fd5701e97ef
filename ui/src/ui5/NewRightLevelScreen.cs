/*
 * Screen that hosts NewRightLevelController. It initializes the controller in Start and forwards
 * each appear and disappear step after the base class has handled it. It pumps the controller's
 * process every LateUpdate. Its Refresh marks background work while a process is current, then
 * refreshes the form.
 */
using application;
using application.logic;
using aux;
using UnityEngine;
using ralveto;

namespace ui5
{
  public sealed class NewRightLevelScreen : EditProjectScreen
  {
    [SerializeField]
    NewRightLevelController controller;

    protected override void Awake()
    {
      base.Awake();
    }

    protected override void Start()
    {
      base.Start();
      // Initialize runs here once, before the controller's action is subscribed.
      controller.Initialize();
      controller.OnAsyncProcessWasChanged += Refresh;
    }

    void LateUpdate()
    {

      // Advances the current copy or save process once per frame, after Update.
      controller.RrocessController.Update();
    }

    protected override void WillDisappear()
    {
      base.WillDisappear();
      controller.WillDisappear();
    }

    protected override void DidDisappear()
    {
      base.DidDisappear();

      controller.DidDisappear();
    }

    protected override void WillAppear()
    {
      base.WillAppear();
      controller.WillAppear();
    }

    protected override void DidAppear()
    {
      base.DidAppear();
      controller.DidAppear();
    }

    public void Show()
    {
      // Only sets FeaturesController's current state to this screen's state.
      Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
      base.ProcessStateChanging(@from, to);
    }

    protected override void RefreshTitle(Project project)
    {
    }

    protected override void Refresh()
    {
      base.Refresh();

      // True while a copy or save process is held. For example, during a copy the screen reports
      // background work until the process is cleared.
      IsBackgroundTaskInProgress = (controller.RrocessController.CurrentProcess != null);

      controller.Refresh();
    }
  }
}
