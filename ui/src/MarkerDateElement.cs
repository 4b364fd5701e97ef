/*
 * Shows a date on a label formatted by Markers2, storing it in Init and re-formatting it whenever
 * the localization language changes.
 */
using UnityEngine;
using System;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class MarkerDateElement : MonoBehaviour
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    public iGUILabel dateLabel;

    private DateTime initDate;

    private void Awake()
    {
        // Paired with the removal in OnDestroy so the localization singleton stops calling
        // RefreshDateLabel once this object is gone.
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshDateLabel;
    }

    private void OnDestroy()
    {
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshDateLabel;
    }

    public void Init(DateTime date)
    {
        initDate = date;
        RefreshDateLabel();
        container.backgroundColor = Color.white;
    }

    private void RefreshDateLabel()
    {
        dateLabel.label.text = Markers2.Instance.GetDateString(initDate);
    }

    public void SetBackground(Color color)
    {
        //iGUI don't support this yet
    }
}
