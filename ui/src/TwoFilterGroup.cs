/*
 * Pairs two radio filters so that exactly one is on; clicking the filter that is off swaps them
 * and raises OnFilterChanged with whether the first is now on.
 */
using System;
using UnityEngine;
using ui;

public class TwoFilterGroup : MonoBehaviour {

	[SerializeField]
	MarkerRadioFilter firstFilter;
	[SerializeField]
	MarkerRadioFilter secondFilter;

	public Action<bool> OnFilterChanged;

	public void Init(string caption1Key, string caption2Key, bool firstIsOn) {
		firstFilter.SetCaptionKey(caption1Key);
		secondFilter.SetCaptionKey(caption2Key);
		// The initial state is applied silently, so OnFilterChanged fires only for clicks.
		ToggleFirst(firstIsOn, true);
		firstFilter.onClick += () => {
			if(!firstFilter.IsOn()) // only if turning on
				ToggleFirst(true);
		};
		secondFilter.onClick += () => {
			if(!secondFilter.IsOn()) // only if turning on
				ToggleFirst(false);
		};
	}

	void ToggleFirst(bool firstIsOn, bool silent = false) {
		firstFilter.Toggle(firstIsOn);
		secondFilter.Toggle(!firstIsOn);
		if(!silent && OnFilterChanged != null)
			OnFilterChanged(firstIsOn);
	}
}
