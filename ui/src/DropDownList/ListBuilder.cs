/*
 * Base component for filling a drop-down list. Subclasses supply BuildList as a coroutine that
 * hands each iGUIListItem to a callback, and CreateItem clones the item prefab and returns its T
 * component, or null when the clone lacks one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;
using iGUI;
using iGUI.Utils;
using ui.text;

namespace DropDownList
{
    public abstract class ListBuilder : MonoBehaviour
    {
        public GameObject item;
        public abstract IEnumerator BuildList<T>(Action<T> actionOnTheItem) where T : iGUIListItem;

        public virtual bool Dirty { get { return false; } set { } }

        protected T CreateItem<T>() where T : Component
        {
            var prefab = item;
            var listItemGameObject = Instantiate(prefab);

            if (listItemGameObject == null)
                return null;

            return listItemGameObject.GetComponent<T>();
        }
    }
}
