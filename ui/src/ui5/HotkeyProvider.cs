/*
 * Clicks the Button on this object when its hotkey combination is pressed. In each frame with a
 * key down, the held keys are gathered once into a list shared by all instances. Each visible,
 * interactable provider whose combination matches exactly then queues its button, with its
 * priority, on the hotkeys controller, which decides which queued action runs. An input field
 * focused within the last two frames suppresses hotkeys.
 */
using System;
using System.Collections.Generic;

using aux;

using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Button))]
    public sealed class HotkeyProvider : MonoBehaviour
    {
        /// <summary>
        /// Frame of the last FetchKeys call; it is shared so that only the first provider updated
        /// in a frame scans all key codes.
        /// </summary>
        private static int fetchingFrame = -1;

        /// <summary>
        /// Every KeyCode value, scanned on each fetch.
        /// </summary>
        private static Array keys = Enum.GetValues(typeof(KeyCode));

        private static List<KeyCode> frameKeys = new List<KeyCode>();

        public Button Holder { get; private set; }


        /// <summary>
        /// Handed to the hotkeys controller along with the queued action.
        /// </summary>
        [SerializeField]
        private int priority = 0;


        [SerializeField]
        private HotKeyDescriptor hotKey;


        private void Start()
        {
            Holder = GetComponent<Button>();
        }


        private void Update()
        {
            // An unassigned hotkey or a hidden button skips everything below, including the key
            // scan.
            if (!hotKey.IsAssign || !UIHelper.IsVisible(Holder))
            {
                return;
            }

            if (!Input.anyKeyDown)
            {
                return;
            }

            // Runs before the interactable and focus checks, so the shared list is filled even
            // when this provider stops afterwards.
            FetchKeys();

            if (!Holder.IsInteractable()) 
            {
                return;
            }

            if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
            {
                return;
            }

            CheckHotKey();
        }


        /// <summary>
        /// Joins the key names with no separator: S plus LeftControl gives "SLeftControl". Returns
        /// an empty string when no main key is set.
        /// </summary>
        public string GetHotKeys()
        {
            if (!hotKey.IsAssign) 
            {
                return string.Empty;
            }
            string result = hotKey.key.ToString();
            if (hotKey.modifier1 != KeyCode.None)
            {
                result += hotKey.modifier1.ToString();
            }
            if (hotKey.modifier2 != KeyCode.None)
            {
                result += hotKey.modifier2.ToString();
            }
            return result;
        }


        private void CheckHotKey()
        {
            if (!CheckHotkeyClick(hotKey)) 
            {
                return;
            }
            // Event.current is null outside OnGUI, so an empty Event is wrapped in that case.
            ui.common.HotkeysController.Instance.QueueAction(new HotKeyWrapper(Holder, priority), new ui.common.EventWrapper(Event.current ?? new Event()));
        }

        /// <summary>
        /// Adapts the button to the controller's action interface; invoking it fires the button's
        /// onClick and ignores the event.
        /// </summary>
        private class HotKeyWrapper : ui.common.IHotKeyAction
        {
            private readonly Button holder;

            public HotKeyWrapper(Button holder, int priority)
            {
                this.holder = holder;
                Priority = priority;
            }

            public int Priority { get; private set; }

            public void Invoke(ui.common.EventWrapper e)
            {
                holder.onClick.Invoke();
            }

            public override string ToString() 
            {
                return string.Format("name: {0}, priority: {1}", holder.FullName(), Priority);
            }
        }


        /// <summary>
        /// Requires an exact match. With S and LeftControl assigned, the descriptor counts 2 keys;
        /// also holding LeftShift makes 3 held keys, so the check fails.
        /// </summary>
        private static bool CheckHotkeyClick(HotKeyDescriptor descriptor)
        {
            if (!descriptor.IsAssign)
            {
                return false;
            }
            if (frameKeys.Count != descriptor.NumberOfKeys)
            {
                return false;
            }
            if (!Input.GetKey(descriptor.key))
            {
                return false;
            }
            if ((descriptor.modifier1 != KeyCode.None) && !Input.GetKey(descriptor.modifier1))
            {
                return false;
            }
            if ((descriptor.modifier2 != KeyCode.None) && !Input.GetKey(descriptor.modifier2))
            {
                return false;
            }
            return true;
        }


        private static void FetchKeys()
        {
            // Later calls in the same frame reuse the list already gathered.
            if (fetchingFrame == Time.frameCount)
            {
                return;
            }

            frameKeys.Clear();
            fetchingFrame = Time.frameCount;

            foreach(KeyCode keyCode in keys)
            {
                if (Input.GetKey(keyCode))
                {
                    frameKeys.Add(keyCode);
                }
            }
        }


        /// <summary>
        /// A main key and up to two modifiers; KeyCode.None marks an unused slot.
        /// </summary>
        [Serializable]
        public class HotKeyDescriptor
        {
            public KeyCode key;

            public KeyCode modifier1;

            public KeyCode modifier2;

            /// <summary>
            /// Only the main key decides whether the hotkey counts as assigned.
            /// </summary>
            public bool IsAssign
            {
                get
                {
                    return key != KeyCode.None;
                }
            }

            /// <summary>
            /// Counts the slots not set to None, from 0 to 3.
            /// </summary>
            public int NumberOfKeys
            {
                get
                {
                    int num = 0;
                    if (key != KeyCode.None)
                    {
                        num++;
                    }
                    if (modifier1 != KeyCode.None)
                    {
                        num++;
                    }
                    if (modifier2 != KeyCode.None)
                    {
                        num++;
                    }
                    return num;
                }
            }
        }
    }
}
