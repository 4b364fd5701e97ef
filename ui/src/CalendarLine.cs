/*
 * Holds the CalendarDigit cells assigned to this component in the inspector.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

[Serializable]
public class CalendarLine : MonoBehaviour
{
	[SerializeField] public List<CalendarDigit> nums;
}
