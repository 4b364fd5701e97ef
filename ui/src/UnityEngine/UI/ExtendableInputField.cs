/*
 * Lets outside code feed its own events into a focused InputField. On each selected update a
 * delegate is asked for events; if it returns any and the field is focused, they are handled here
 * instead of by the base InputField, and the update event is consumed.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public sealed class ExtendableInputField : InputField {
        public Func<BaseEventData, IList<Event>> OnUpdateSelectedExternal;

        public override void OnUpdateSelected(BaseEventData eventData) {
            // When the external events were handled, the base handling is skipped for this update.
            if(ProceedsUpdateEvent(eventData)) {
                return;
            }
            base.OnUpdateSelected(eventData);
        }

        private bool ProceedsUpdateEvent(BaseEventData eventData) {
            if(OnUpdateSelectedExternal == null) {
                return false;
            }
            IList<Event> events = OnUpdateSelectedExternal(eventData);
            if(null == events || events.Count == 0) {
                return false;
            }

            // The delegate has already run at this point; when the field is unfocused its events
            // are dropped and base handling runs.
            if(!isFocused) {
                return false;
            }

            bool flag = false;
            foreach(Event evt in events) {
                if (evt.type == EventType.Used) {
                    continue;
                }
                if(evt.rawType == EventType.KeyDown) {
                    flag = true;
                    // A key press whose edit state is Finish ends editing and stops processing the
                    // remaining events.
                    var editState = KeyPressed(evt);
                    if(editState == EditState.Finish) {
                        DeactivateInputField();
                        break;
                    }
                }

                switch(evt.type) {
                case EventType.ValidateCommand:
                case EventType.ExecuteCommand:
					switch(evt.commandName) {
					case "SelectAll":
						SelectAll();
						flag = true;
						break;
					}
					break;
                }
            }

            // The label is redrawn only when a key or SelectAll changed something, but the event
            // is consumed either way.
            if(flag) {
                UpdateLabel();
            }
            eventData.Use();
            return true;
        }
    }
}
