/*
 * Base component for something that can switch between a highlighted and a restored look.
 */
using System.ComponentModel;
using UnityEngine;

namespace ui.common
{
	public abstract class IHighlighter : MonoBehaviour
	{
		[DefaultValue(false)]
		public virtual bool Hightlighted { get; protected set; }

		public abstract void HighLight();

		public abstract void Restore();
	}
}
