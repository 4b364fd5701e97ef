/*
 * One selectable entry of a radio group, driving a ButtonToggle5 on the same object. A click on
 * the toggle calls FireAction, which raises OnAction with this item. A change of Selected calls
 * Refresh, which moves the object to SiblingIndex and switches the toggle on or off. Refresh does
 * nothing before Awake has found the toggle.
 */
using System;
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(ButtonToggle5))]
    public class RadioGroupItem5 : MonoBehaviour
    {
        public ButtonToggle5 holder { get; private set; }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Applied to the transform only in Refresh.
        /// </summary>
        public virtual int SiblingIndex { get; set; }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Setting the same value raises nothing.
                if (Selected == value)
                {
                    return;
                }
                _selected = value;
                if (OnSelectedDidChange != null)
                {
                    OnSelectedDidChange();
                }
            }
        }

        protected event Action OnSelectedDidChange;


        [SerializeField]
        private int _id = -1;

        private bool _selected;


        protected bool IsViewInitialized
        {
            get
            {
                return holder != null;
            }
        }


        protected virtual void Awake()
        {
            holder = GetComponent<ButtonToggle5>();
            holder.clickCallback += FireAction;
            OnSelectedDidChange += Refresh;
            // Starts as the current position in the hierarchy; a group can replace it.
            SiblingIndex = transform.GetSiblingIndex();
        }

        
        protected virtual void Start()
        {
            Refresh();
        }

        
        /// <summary>
        /// Removes every OnAction subscriber, so a group's handler must subscribe again after the
        /// item is reused.
        /// </summary>
        public virtual void Reset()
        {
            destroyCallback = null;
        }


        protected virtual void Refresh()
        {
            if (!IsViewInitialized)
            {
                return;
            }
            transform.SetSiblingIndex(SiblingIndex);
            if (Selected)
            {
                holder.On();
            }
            else
            {
                holder.Off();
            }
        }


        protected virtual void FireAction()
        {
            if (destroyCallback != null)
            {
                destroyCallback(this);
            }
        }


        /// <summary>
        /// Each accessor reads the delegate and builds the combined or reduced one. It stores the
        /// result with CompareExchange only if the field is unchanged, retrying otherwise, so
        /// concurrent add and remove calls lose no handler.
        /// </summary>
        public event Action<RadioGroupItem5> OnAction
        {
            add
            {
                var next = destroyCallback;
                Action<RadioGroupItem5> action;
                do
                {
                    action = next;
                    next = System.Threading.Interlocked.CompareExchange(ref destroyCallback, (Action<RadioGroupItem5>)Delegate.Combine(action, value), next);
                }
                while (next != action);
            }
            remove
            {
                var next = destroyCallback;
                Action<RadioGroupItem5> action;
                do
                {
                    action = next;
                    next = System.Threading.Interlocked.CompareExchange(ref destroyCallback, (Action<RadioGroupItem5>)Delegate.Remove(action, value), next);
                }
                while (next != action);
            } 
        }   

        /// <summary>
        /// Backs OnAction; FireAction and Reset use it directly.
        /// </summary>
        private Action<RadioGroupItem5> destroyCallback;
    }

}
