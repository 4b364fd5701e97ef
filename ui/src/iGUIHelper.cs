using System.Text.RegularExpressions;
using iGUI;
using UnityEngine;

/// <summary>
/// Helpers of the iGUI screens: visibility of an element (with its containers), the element under
/// the mouse, the touch of the current tap, naming elements by their order, text measures and the
/// sending state of an issue comment.
/// </summary>
public static class iGUIHelper
{
	private static readonly Regex orderPrefix = new Regex(@"^\d+_");

	/// <summary>
	/// True when the element, its containers and its object are shown.
	/// </summary>
	public static bool IsVisible(this iGUIElement element)
	{
		if (element == null || !element.gameObject.activeInHierarchy)
			return false;
		for (var e = element; e != null; e = e.container)
			if (!e.enabled)
				return false;
		return true;
	}

	/// <summary>
	/// True while the mouse is over a shown iGUI element (the 3D scene does not get the input then).
	/// </summary>
	public static bool IsMouseOverAnyElement
	{
		get
		{
			var element = iGUIRoot.mouseOverElement;
			return element != null && !(element is iGUIRoot) && IsVisible(element);
		}
	}

	/// <summary>
	/// The first touch of the screen, if there is one.
	/// </summary>
	public static bool Touch(out TouchInput.Touch touch)
	{
		if (Input.touchCount > 0)
		{
			touch = new TouchInput.Touch(Input.touches[0]);
			return true;
		}
		touch = null;
		return false;
	}

	public static int Layer(iGUIElement element)
	{
		return element == null ? 0 : element.layer;
	}

	public static string FullName(Component element)
	{
		return aux.UnityHelpers.FullName(element);
	}

	/// <summary>
	/// Names the object after its order ("003_name"), so that the element tree lists it in place,
	/// and gives its element that draw order.
	/// </summary>
	public static void NameByOrder(GameObject gameObject, int order)
	{
		if (gameObject == null)
			return;
		gameObject.name = string.Format("{0:D3}_{1}", order, orderPrefix.Replace(gameObject.name, string.Empty));
		var element = gameObject.GetComponent<iGUIElement>();
		if (element != null)
			element.setOrder(order);
	}

	public static void RenameByOrder(this GameObject gameObject, int order)
	{
		NameByOrder(gameObject, order);
	}

	public static bool IsNullOrWhiteSpace(string value)
	{
		return string.IsNullOrWhiteSpace(value);
	}

	public static float CalculateHeight(GUIContent content, GUIStyle style, float width)
	{
		return style.CalcHeight(content, width);
	}

	/// <summary>
	/// A comment that is posted shows nothing; one being sent (online) shows the sending progress;
	/// one kept while offline shows the offline border.
	/// </summary>
	public static void RefreshDeliveredAndOfflineBorders(vim.Marker.Comment comment, iGUIElement offlineBorder, StatusAnimator deliveredStatus)
	{
		bool posted = comment == null || comment.isPosted;
		bool online = amazon.lib.Web.LastConnected;
		if (offlineBorder != null)
			offlineBorder.setEnabled(!posted && !online);
		if (deliveredStatus == null)
			return;
		if (!posted && online)
		{
			if (!deliveredStatus.IsVisible())
				deliveredStatus.ShowAndStartAnimation();
		}
		else
		{
			deliveredStatus.StopAnimation();
			deliveredStatus.Hide();
		}
	}
}
