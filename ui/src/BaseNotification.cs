/*
 * Base for on-screen notifications. Two notifications are equal when they are the same runtime
 * class and have matching Type and Value, which lets duplicates be found.
 */
using System;
using UnityEngine;

public class BaseNotification : MonoBehaviour, IEquatable<BaseNotification> {

	protected NotificationType Type;
	protected string Value;

	public bool Equals(BaseNotification obj) {
		if (obj == null || this.GetType () != obj.GetType ())
			return false;
		return Type == obj.Type && Value == obj.Value;
	}

	protected enum NotificationType {
		CameraShare = 0,
		ViewPoints = 1
	}
}
