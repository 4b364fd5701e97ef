/*
 * Base behaviour for scripts that sit beside an Area on the same GameObject. RequireComponent
 * makes Unity add the Area, Initialize caches it in Holder during Awake, and OnValidate repeats
 * that when Holder is still empty.
 */
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Area))]
    public abstract class AreaController : MonoBehaviour
    {
        public Area Holder { get; private set; }

        protected AreaController()
        {
        }

        protected virtual void Awake()
        {
            Initialize();
        }

        protected virtual void Initialize()
        {
            Holder = GetComponent<Area>();
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnValidate()
        {
            //This is need because in editor this class is resurrected without calling awake
            if (Holder == null)
            {
                Initialize();
            }
        }
    }
}
