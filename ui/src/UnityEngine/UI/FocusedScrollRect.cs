/*
 * Declares a ScrollRect subclass that adds no behavior of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	public sealed class FocusedScrollRect : ScrollRect {
	}
}
