/*
 * Dims a CanvasGroup to a low alpha while it is not interactable and gives it the full alpha when
 * it is, rechecking every frame so changes made elsewhere show up.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public sealed class CanvasGroupLowlighter : MonoBehaviour
{
	private CanvasGroup canvasGroup;
	[SerializeField]
	private float noninteractibleAlpha = 0.15f;
	[SerializeField]
	private float interactibleAlpha = 1f;

	public CanvasGroupLowlighter () {
	}

	void Awake () {
		canvasGroup = GetComponent<CanvasGroup> ();
	}

	void Start () {
		Refresh ();
	}

	void Update () {
		Refresh ();	
	}

	private void Refresh() {
		canvasGroup.alpha = canvasGroup.interactable ? interactibleAlpha : noninteractibleAlpha;
	}
}
