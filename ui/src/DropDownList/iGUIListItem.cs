using System;
using UnityEngine;
using vim;
using aux;
using iGUI;
using iGUI.Utils;
using ui.text;


namespace DropDownList
{
	[RequireComponent(typeof(iGUIToggleButtonExtented))]
	public class iGUIListItem : MonoBehaviour
	{
	    //Item's ID
	    public string Id{ get; private set; }

		//The component that manages the Item
		public iGUIListManager controller;

		//The button that is clicked to select the Item
		private iGUIToggleButtonExtented button;

		void Awake()
		{
			// Awake runs before Initialize, so the button must be fetched here for Initialize to
			// set its label.
			button=GetComponent<iGUIToggleButtonExtented>();
			button.clickCallback+=clickCallBack;
		}

		//Initialize the Item with its ID and its index in the list
		public void Initialize(string _id, int index)
		{
			Id=_id;
		    // The zero-padded index prefix makes object names sort in list order, e.g. index 7
		    // with id "abc" gives "007.abc".
		    gameObject.name = string.Format("{0:000}.{1}", index, Id);
            button.label.text=Id;//otherwise the original name will be shown
		}

		//Two necessary functions when managing the selected state
		public void Select()
		{
			button.CurrentState=1;
		}
		public void UnSelect()
		{
			button.CurrentState=0;
		}

		public void Action()
		{
			// An item with no controller still toggles visually but reports its click to no one.
			if(controller==null)
			{
				return;
			}
			controller.ProcessItem(this);
		}

        private void clickCallBack(iGUIElement caller)
        {
            Action();
        }
    }
}
