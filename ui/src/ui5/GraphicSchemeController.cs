/*
 * Colors the Graphic on this object with the normal background color of the selected scheme, on
 * Start and whenever inspector values change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(UnityEngine.UI.Graphic))]
    public sealed class GraphicSchemeController : ui.SchemeControllerBase
    {
        private UnityEngine.UI.Graphic holder;

        private void Initialize()
        {
            if (holder == null)
            {
                holder = GetComponent<UnityEngine.UI.Graphic>();
            }
        }

        private void Awake()
        {
            Initialize();
        }

        private void Start()
        {
            UpdateScheme();
        }

        /// <summary>
        /// OnValidate can run before Awake in the editor, so the Graphic is fetched here too.
        /// </summary>
        private void OnValidate()
        {
            Initialize();
            UpdateScheme();
        }

        private void UpdateScheme()
        {
            if (holder == null)
            {
                return;
            }
            ColorSchemeData old;
            // An unknown scheme key leaves the current color untouched.
            if (colorSchemes.TryGetValue(colorScheme, out old))
            {
                holder.color = old.background.normalColor;
            }
        }
    }
}
