using System;
using aux;
using UnityEngine;
using amazon.lib.Notifier;

/// <summary>
/// The number of other users in the project's camera sharing room; UserCountChanged is called
/// with the new number when users join or leave or the room is lost.
/// </summary>
public sealed class NumberOfUsersInCameraShareRoom : MonoBehaviour
{
	public static NumberOfUsersInCameraShareRoom Instance
	{
		get { return Singleton<NumberOfUsersInCameraShareRoom>.Instance; }
	}

	public Action<int> UserCountChanged;

	public int UserCount { get; private set; }

	private void Start()
	{
		var client = Singleton<NetworkControl>.Instance.Client;
		if (client == null)
			return;
		client.NetworkUser_Joined += user => Recount();
		client.NetworkUser_Leaved += user => Recount();
		client.OnRoomReadyLost += Recount;
		Recount();
	}

	private void Recount()
	{
		var client = Singleton<NetworkControl>.Instance.Client;
		int count = 0;
		if (client != null && client.IsReady)
			foreach (var user in client.CurrentEvvirelRoom.Users.Values)
				if (user != null && !user.IsLocal)
					count++;
		if (count == UserCount)
			return;
		UserCount = count;
		if (UserCountChanged != null)
			UserCountChanged(count);
	}
}
