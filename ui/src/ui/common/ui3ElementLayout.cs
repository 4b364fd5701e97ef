/*
 * Setting ignore makes ui3ContentSizeFitter leave this element out of its sizing.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
	public sealed class ui3ElementLayout : AreaController
    {
        [SerializeField]
        public bool ignore;
    }
}
