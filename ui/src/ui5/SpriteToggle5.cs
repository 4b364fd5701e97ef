/*
 * Shows one of two sprites on an Image according to the toggle's state, taking the Image from its
 * own object when none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// Toggle that shows one of two sprites on its Image.
    /// </summary>
    [ExecuteInEditMode]
    public class SpriteToggle5 : Toggle5
    {
        [SerializeField]
        private Image elem;

        [SerializeField]
        private Sprite off;

        [SerializeField]
        private Sprite on;

        protected override void RefreshView()
        {
            if (elem == null)
            {
                elem = GetComponent<Image>();
            }
            // With no Image on the object either, the view is left as it is.
            if (elem == null)
            {
                return;
            }
            elem.sprite = !_state ? off : on;
        }
    }
}
