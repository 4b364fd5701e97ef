using System;
using UnityEngine;

namespace aux
{
	/// <summary>
	/// The one object of type T in the scene: the one already there (created by the scene or the start
	/// program), else a new game object named after T, unless T is marked [AutoCreateGameObject(false)].
	/// </summary>
	public static class Singleton<T> where T : MonoBehaviour
	{
		private static T instance;

		public static T Instance
		{
			get
			{
				if (instance == null)
				{
					instance = UnityEngine.Object.FindObjectOfType<T>();
					if (instance == null && AutoCreate)
						instance = new GameObject(typeof(T).Name).AddComponent<T>();
				}
				return instance;
			}
		}

		private static bool AutoCreate
		{
			get
			{
				var attributes = typeof(T).GetCustomAttributes(typeof(AutoCreateGameObjectAttribute), true);
				return attributes.Length == 0 || ((AutoCreateGameObjectAttribute)attributes[0]).AutoCreate;
			}
		}
	}
}
