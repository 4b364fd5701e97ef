/*
 * In Awake, sets this object's Area as the interactive area of every non-null listed
 * StyleController, so they all respond to input on one shared area.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
	[ExecuteInEditMode]
	[RequireComponent(typeof(Area))]
	public sealed class ComplexStyleController : MonoBehaviour
	{
		[SerializeField]
		private StyleController[] dependensies;

		private Area Holder { get; set; }

		private void Awake()
		{
			Holder = GetComponent<Area>();

			if (dependensies != null)
			{
				foreach (var dependsy in dependensies)
				{
					if (dependsy == null)
						continue;
					
					dependsy.InteractiveArea = Holder;
				}
			}
		}
	}
}
