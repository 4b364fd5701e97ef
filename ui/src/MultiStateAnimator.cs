/*
 * Swaps the animator's controller for the one at the given list index, and ignores any index
 * outside the list.
 */
using UnityEngine;
using System.Collections.Generic;

public class MultiStateAnimator : MonoBehaviour
{
	[SerializeField] private Animator animator;
	[SerializeField] private List<RuntimeAnimatorController> states;

	public void SetState(int i)
	{
		if(i < 0 || i >= states.Count)
			return;

		animator.runtimeAnimatorController = states[i];
	}
}
