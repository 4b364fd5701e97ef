/*
 * Registers the device with the statistics library, starts a stats session and uploads the entries
 * collected by Statistics on a timer when autoSend is on, on pause and on quit. Each upload is a
 * coroutine that serializes the log, polls a background send and clears the log only on success.
 * The coroutine field doubles as a busy flag: CanSendStatistic requires it to be null, and the
 * finish callbacks reset it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using amazon.lib;
using application.logic;
using aux;
using config;
using JsonFx.Json;
using UnityEngine;
using ThreadPriority = System.Threading.ThreadPriority;
using Thread = System.Threading.Thread;
using Timer = System.Threading.Timer;
using Debug = UnityEngine.Debug;
using vim;

sealed class StatisticsManager : MonoBehaviour
{
    public event System.Action OnQuittingApplication;

    const string deviceIdKey = "ProjectStatisctic.DeviceIdKey";
    private float sendingRequestInterval = 5f;
    private bool paused = false;
    [SerializeField] private bool autoSend = false;
    [SerializeField] private float autoSendInterval = 120.0f;
    private float currentTime;
    private Coroutine coroutine;

    void Start()
    {
        //register methods for reading and storing the device id
        amazon.lib.v2.RevisionControl.ReadDeviceIdFunc += () => UnityEngine.PlayerPrefs.GetString(deviceIdKey, string.Empty);
        amazon.lib.v2.RevisionControl.WriteDeviceIdFunc += key => UnityEngine.PlayerPrefs.SetString(deviceIdKey, key);

        // When set, the quit hook, hardware-info hook and session start are skipped; the device id
        // functions above stay registered.
        if (StartupSettings.IsBinaryConsolidated)
            return;

        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
        
        ralveto.Utils.GetHardwareInfo = () =>
        {
            var result = Statistics.CollectSystemInfo();
            Debug.LogFormat("CollectSystemInfo done{0}", DateTime.Now.TimeOfDay);
            return result;
        };
        
        ralveto.Utils.SystemInfo systemInfo;
        amazon.lib.v2.RevisionControl.TryReadDeviceId(out systemInfo); //just register device

        currentTime = autoSendInterval;

        // StartCoroutine runs the iterator up to its first yield before returning. If it finishes
        // without yielding, the callback clears coroutine before the return value is assigned, so
        // finished is used to reset coroutine to null, which would otherwise block every later
        // send.
        bool finished = false;
        var session = StartSession(() => { coroutine = null; finished = true; });
        coroutine = StartCoroutine(session);
        if (finished)
            coroutine = null;
    }
    
    IEnumerator StartSession(System.Action finishAction)
    {
        using (new ActionDisposer(finishAction))
        {
            Result result = Result.Ok;
            if (result != 0)
                yield return new WaitForSeconds(sendingRequestInterval);
            result = amazon.lib.v2.RevisionControl.StatsSessionStart(null);
            Debug.LogFormat("session was stated: {0}", result);
        }
    }

	void Update ()
	{
        AutoSend();
	}
    
    /// <summary>
    /// Sends only on a change into the paused state; resuming just updates the flag.
    /// </summary>
    void OnApplicationPause(bool _paused)
    {
        if (paused == _paused)
            return;
        
        Debug.LogWarningFormat("OnApplicationPause: {0} => {1}", this.paused, _paused);
        
        paused = _paused;
        if (!paused) 
            return;

        if (!CanSendStatistic)
            return;
        
        bool finished = false;
        var waitingForComplete = SendStatistic(() =>
        {
            currentTime = autoSendInterval;
            coroutine = null;
            finished = true;
        });
        coroutine = StartCoroutine(waitingForComplete);
        if (finished)
            coroutine = null;
    }
    
    bool CanSendStatistic
    {
        get
        {
            return coroutine == null &&
                    (!NavigationManager.IsThisNavigationMode || Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN) &&
                    !InputHelper.IsApplicationActive;
        }
    }
    
    /// <summary>
    /// On application quit sends the collected statistic, then quits.
    /// </summary>
    public void OnAppQuit()
    {
        // While a send or session is running this returns without cancelling, so the quit
        // proceeds.
        if (coroutine != null)
            return;

        // Raised before serializing so listeners such as StatisticsCollector can log their open
        // spans first.
        if (OnQuittingApplication != null)
            OnQuittingApplication();
        // The quit is cancelled and called again from the finish callback, which leaves coroutine
        // set, so reaching this method again returns at the guard above.
        UnityEngine.Application.CancelQuit();
        var waitingForComplete = SendStatistic(() =>
        {
            //send the statistic and quit the application
            UnityEngine.Application.Quit();
        });
        coroutine = StartCoroutine(waitingForComplete);
    }

    private bool AutoSend()
    {
        if (!autoSend)
            return false;

        // The countdown runs even while sending is blocked, so once 120 s have passed a send
        // starts on the first frame where it is allowed; the finish callback restarts it at 120.
        currentTime -= Time.deltaTime;
        if (!CanSendStatistic || Statistics.IsStatisticsEmpty)
            return false;
        
        if (currentTime < 0)
        {
            bool finished = false;
            var waitingForComplete = SendStatistic(() =>
            {
                currentTime = autoSendInterval;
                coroutine = null;
                finished = true;
            });
            coroutine = StartCoroutine(waitingForComplete);
            if (finished)
                coroutine = null;
        }
        return true;
    }

    /// <summary>
    /// The finish action is tied to the using block, so it is reached after an empty log, a failed
    /// send and a successful one alike. Entries are kept after a failure for the next attempt.
    /// </summary>
    private IEnumerator SendStatistic(Action finishAction)
    {
        using (new ActionDisposer(finishAction))
        {
            var data = Statistics.SerializeStatistic();
            Debug.LogFormat("Collected statistic:{0}", data);
            if (string.IsNullOrEmpty(data))
            {
                yield break;
            }
            var action = new threading.AsyncSendStatisticAction(data);
            {
                var asyncResult = action.BeginInvoke();
                // Polls once per frame so the main thread keeps running while the background send
                // works.
                while (!asyncResult.IsCompleted)
                {
                    yield return new WaitForEndOfFrame();
                }
            }
            var res = action.EndInvoke();
            if (Result.Ok == res)
            {
                Debug.Log("ProjectStatistic : Sending completed successfully");
                Statistics.ClearStatistic();
            }
            else
            {
                Debug.LogErrorFormat("During sending statistic error happend: {0}", res);
            }
        }
    }
}
