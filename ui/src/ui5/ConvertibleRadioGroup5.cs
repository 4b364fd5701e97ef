/*
 * Lets the radio group gain and lose items at run time. Add instantiates the text item prefab,
 * names it "id.title" and appends it; Remove detaches the item's click listeners, destroys it and
 * renumbers the sibling indexes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
    public class ConvertibleRadioGroup5 : RadioGroup5
    {
        [SerializeField]
        private RadioGroupTextItem5 itemPrefab;

        public bool Add(int id, string title)
        {
            // Ids must be unique; a duplicate id is rejected with false.
            if (Find(id) != null)
            {
                return false;
            }
            var obj = UnityEngine.Object.Instantiate(itemPrefab);
            if (obj == null)
            {
                return false;
            }
            obj.name = string.Format("{0}.{1}", id, title);
            obj.Id = id;
            obj.Title = title;
            obj.transform.SetParent(transform, false);
            // Initialize runs before the append, so the new item's sibling index equals its later
            // list position.
            Initialize(obj, elements.Count);
            elements.Add(obj);
            return true;
        }

        public bool Remove(int id)
        {
            var item = Find(id);
            if (item == null)
            {
                return false;
            }
            // Reset drops every OnAction subscriber, including this group's handler.
            item.Reset();
            var isRemoved = elements.Remove(item);
            if (isRemoved)
            {
                UnityEngine.Object.Destroy(item.gameObject);
            }
            // Runs whether or not the removal succeeded, closing the gap left by the item.
            Rearrage();
            return isRemoved;
        }
    }
}
