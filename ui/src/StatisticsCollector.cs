/*
 * Measures how long the ruler tool and walk mode stay active and records each finished span as a
 * statistic entry with its duration in seconds. Handlers hooked in Awake start and stop one timer
 * per feature, and the quitting event closes any open span so it is recorded before the final
 * send.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

/// <summary>
/// This class is used to collect and send some minimalistic statistic info
/// Like:
/// Time using ruler tool
/// Time using walk mode
/// </summary>
public class StatisticsCollector : MonoBehaviour
{
    /// <summary>
    /// Starting a running timer keeps the first start time; stopping one that is not running adds
    /// no entry.
    /// </summary>
    private class MyTimer
    {
        private readonly StatActionType actionType;
        private bool started;
        DateTime startTime;
 
        public MyTimer(StatActionType actionType)
        {
            this.actionType = actionType;
        }

        public void StartIfNotRunning()
        {
            if (!started)
            {
                started = true;
                startTime = DateTime.UtcNow;
            }
        }

        public bool IsRunning()
        {
            return started;
        }

        public void StopAndSendStatistic()
        {
            if (started)
            {
                started = false;
                var duration = (DateTime.UtcNow - startTime).TotalSeconds.ToString();
                Statistics.AddStat(actionType,
                    new Dictionary<string, string>() { { "duration", duration } });
            }
        }
    }

    MyTimer rulerTimer = new MyTimer(StatActionType.RULLER_TIME);
    MyTimer walkTimer = new MyTimer(StatActionType.WALK_MODE_TIME);

    void Awake()
    {
        Singleton<StatisticsManager>.Instance.OnQuittingApplication += OnQuittingApplicationHandler;
        Singleton<FeaturesHlp>.Instance.FlyModeChanged += HandleFlyModeChanged;
        Singleton<Ruler>.Instance.OnModeChanged += HandleOnRulerModeChanged;
    }

    private void OnQuittingApplicationHandler()
    {
        walkTimer.StopAndSendStatistic();
        rulerTimer.StopAndSendStatistic();
    }
	
    /// <summary>
    /// Switching between two non-disabled ruler modes keeps one continuous span.
    /// </summary>
    private void HandleOnRulerModeChanged(Ruler.Mode mode)
    {
        if (Ruler.Mode.DISABLED != mode)
        {
            rulerTimer.StartIfNotRunning();
        }
        else
        {
            rulerTimer.StopAndSendStatistic();
        }
    } 

    /// <summary>
    /// Walk time counts while fly mode is off: turning fly on closes the span, turning it off opens
    /// one.
    /// </summary>
    private void HandleFlyModeChanged(bool fly)
    {
        if (fly)
            walkTimer.StopAndSendStatistic();
        else
            walkTimer.StartIfNotRunning();
    }
}
