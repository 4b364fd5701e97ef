using UnityEngine;

/// <summary>
/// A group of uGUI objects (e.g. the alternative toolbars of a screen) of which only the selected
/// one is shown.
/// </summary>
public sealed class MyRadioGroup : MonoBehaviour
{
	[SerializeField]
	private GameObject[] items = new GameObject[0];

	public void Select(int index)
	{
		for (int i = 0; i < items.Length; i++)
			if (items[i] != null)
				items[i].SetActive(i == index);
	}
}
