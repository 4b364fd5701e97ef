using System;
using System.Collections;
using aux;
using UnityEngine;
using amazon.lib.Notifier;

namespace collaboration
{
	/// <summary>
	/// Builds the rows of the collaboration users list from the users of the current room (the
	/// local user left out), one row per user from itemPrefab. The list is dirty until built.
	/// </summary>
	public sealed class ListOfUsersBuilder : MonoBehaviour
	{
		public GameObject itemPrefab;

		public bool Dirty { get; private set; } = true;

		/// <summary>
		/// Yields once per row, then calls done.
		/// </summary>
		public IEnumerator BuildList(Action<CollaborationUserElement2> addItem, Action done)
		{
			Dirty = false;
			var client = Singleton<NetworkControl>.Instance.Client;
			if (client != null && client.CurrentEvvirelRoom != null)
			{
				var users = new System.Collections.Generic.List<NetworkUser>(client.CurrentEvvirelRoom.Users.Values);
				foreach (var user in users)
				{
					if (user == null || user.IsLocal)
						continue;
					AddUser(user, addItem);
					yield return null;
				}
			}
			if (done != null)
				done();
		}

		/// <summary>
		/// Adds a row for the user; false when no row could be made.
		/// </summary>
		public bool AddUser(NetworkUser user, Action<CollaborationUserElement2> addItem)
		{
			if (itemPrefab == null || user == null)
				return false;
			var instance = Instantiate(itemPrefab);
			var item = instance == null ? null : instance.GetComponent<CollaborationUserElement2>();
			if (item == null)
			{
				Dirty = true;
				return false;
			}
			item.Initialize(user);
			if (addItem != null)
				addItem(item);
			return true;
		}
	}
}
