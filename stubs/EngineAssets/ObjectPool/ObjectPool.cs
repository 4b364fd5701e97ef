// Stand-in for the object-pool asset (ObjectPool and its ObjectPoolExtensions): prefabs get a pool of inactive copies; Spawn takes
// one (or makes one) under a parent, Recycle puts an instance back (an instance of no pool is destroyed).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every call goes through the one ObjectPool found in the scene or made on first use. Its pooled
/// map holds each prefab's idle copies. Its spawned map ties each copy that Spawn hands out from a
/// pooled prefab back to that prefab, which is how Recycle and RecycleAll find the right pool.
/// </summary>
public sealed class ObjectPool : MonoBehaviour
{
	private static ObjectPool current;

	private readonly Dictionary<GameObject, List<GameObject>> pooled = new Dictionary<GameObject, List<GameObject>>();
	private readonly Dictionary<GameObject, GameObject> spawned = new Dictionary<GameObject, GameObject>();

	public static ObjectPool instance
	{
		get
		{
			if (current == null)
			{
				current = FindObjectOfType<ObjectPool>();
				if (current == null)
				{
					current = new GameObject("ObjectPool").AddComponent<ObjectPool>();
				}
			}
			return current;
		}
	}

	public static void CreatePool(GameObject prefab, int initialPoolSize)
	{
		if (prefab == null || instance.pooled.ContainsKey(prefab))
		{
			return;
		}
		List<GameObject> list = new List<GameObject>();
		instance.pooled.Add(prefab, list);
		for (int i = 0; i < initialPoolSize; i++)
		{
			GameObject obj = (GameObject)Instantiate(prefab, instance.transform);
			obj.SetActive(false);
			list.Add(obj);
		}
	}

	/// <summary>An active instance of the prefab under parent: a pooled one when the prefab has a pool with one left.</summary>
	public static GameObject Spawn(GameObject prefab, Transform parent)
	{
		List<GameObject> list;
		if (!instance.pooled.TryGetValue(prefab, out list))
		{
			return (GameObject)Instantiate(prefab, parent);
		}
		GameObject obj = null;
		while (list.Count > 0 && obj == null)
		{
			obj = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
		}
		if (obj == null)
		{
			obj = (GameObject)Instantiate(prefab, parent);
		}
		else
		{
			obj.transform.SetParent(parent, false);
			obj.SetActive(true);
		}
		instance.spawned[obj] = prefab;
		return obj;
	}

	/// <summary>Puts an instance back in its prefab's pool (inactive unless stayActiveOnRecycle); destroys one from no pool.</summary>
	public static void Recycle(GameObject obj, bool stayActiveOnRecycle)
	{
		if (obj == null)
		{
			return;
		}
		GameObject prefab;
		if (!instance.spawned.TryGetValue(obj, out prefab))
		{
			Destroy(obj);
			return;
		}
		instance.spawned.Remove(obj);
		instance.pooled[prefab].Add(obj);
		obj.transform.SetParent(instance.transform, false);
		if (!stayActiveOnRecycle)
		{
			obj.SetActive(false);
		}
	}

	public static void RecycleAll(GameObject prefab, bool stayActiveOnRecycle)
	{
		List<GameObject> instances = new List<GameObject>();
		foreach (KeyValuePair<GameObject, GameObject> pair in instance.spawned)
		{
			if (pair.Value == prefab)
			{
				instances.Add(pair.Key);
			}
		}
		foreach (GameObject obj in instances)
		{
			Recycle(obj, stayActiveOnRecycle);
		}
	}
}

public static class ObjectPoolExtensions
{
	public static void CreatePool<T>(this T prefab, int initialPoolSize = 0) where T : Component
	{
		ObjectPool.CreatePool(prefab.gameObject, initialPoolSize);
	}

	public static void CreatePool(this GameObject prefab, int initialPoolSize = 0)
	{
		ObjectPool.CreatePool(prefab, initialPoolSize);
	}

	public static T Spawn<T>(this T prefab, Transform parent = null) where T : Component
	{
		return ObjectPool.Spawn(prefab.gameObject, parent).GetComponent<T>();
	}

	public static GameObject Spawn(this GameObject prefab, Transform parent = null)
	{
		return ObjectPool.Spawn(prefab, parent);
	}

	public static void Recycle<T>(this T obj, bool stayActiveOnRecycle = false) where T : Component
	{
		ObjectPool.Recycle(obj.gameObject, stayActiveOnRecycle);
	}

	public static void Recycle(this GameObject obj, bool stayActiveOnRecycle = false)
	{
		ObjectPool.Recycle(obj, stayActiveOnRecycle);
	}

	public static void RecycleAll<T>(this T prefab, bool stayActiveOnRecycle = false) where T : Component
	{
		ObjectPool.RecycleAll(prefab.gameObject, stayActiveOnRecycle);
	}

	public static void RecycleAll(this GameObject prefab, bool stayActiveOnRecycle = false)
	{
		ObjectPool.RecycleAll(prefab, stayActiveOnRecycle);
	}
}
