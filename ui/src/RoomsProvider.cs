/*
 * Indexes the scene's room objects by level once a scene loads, and answers which rooms belong to
 * a given level or to the camera's current height. OnSceneLoaded fills a name-to-level map and
 * wraps each object on the rooms layer with its resolved level ID and elevation, then raises
 * roomsChanged. OnSceneClosed empties both collections. GetObjectsForLevel reads the wrappers and
 * falls back to height tests through IsObjectMatchLevel and IsObjectMatchHeight.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RoomsProvider : MonoBehaviour
{
	/// <summary>
	/// Starts with an empty delegate so OnSceneLoaded can raise it without a null check.
	/// </summary>
	public event System.Action<List<SceneBuilder2.ObjectColliderMem>> roomsChanged = delegate {};

	private Dictionary<string, vim.LevelDef> levels;
	private List<RoomWrapper> roomObjects;
	private CameraPositionProvider cameraPositionProvider;
	private int roomsLayerID = -1;

	/// <summary>
	/// Pairs a room object with the level name read from its "level" description key; LevelID and
	/// Elevation are filled in later by OnSceneLoaded.
	/// </summary>
	private class RoomWrapper
	{
		public SceneBuilder2.ObjectColliderMem ObjectLink { get; private set; }
		public string Level { get; private set; }
		public int LevelID { get; set; }
		public float Elevation { get; set; }

		public RoomWrapper(SceneBuilder2.ObjectColliderMem room)
		{
			ObjectLink = room;
			Level = ObjectDescriptionHelper.GetDescriptionKeyValue(room, "level");
		}
	}
	
	void Awake()
	{
		cameraPositionProvider = GetComponent<CameraPositionProvider>();
		levels = new Dictionary<string, vim.LevelDef>();
		roomObjects = new List<RoomWrapper>();
		aux.Singleton<SceneLoader>.Instance.SceneClosed += OnSceneClosed;
		aux.Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
	}

	public	List<SceneBuilder2.ObjectColliderMem> GetAllRoomObjects()
	{
		return roomObjects.Select(room => room.ObjectLink).ToList();
	}

	/// <summary>
	/// Three cases. With -1, a room is kept when its stored level elevation lies in the height
	/// window around the camera elevation. A resolved LevelID must equal levelID exactly. A room
	/// whose level name was unknown (LevelID -1) falls back to comparing its own y position with
	/// the requested level's elevation.
	/// </summary>
	public List<SceneBuilder2.ObjectColliderMem> GetObjectsForLevel(int levelID)
	{
		var result = new List<SceneBuilder2.ObjectColliderMem>();
		var elevation = cameraPositionProvider.GetCurrentCameraElevation();
		foreach (var roomObject in roomObjects)
		{
			if (levelID == -1)
			{
				if (cameraPositionProvider == null)
				{
					continue;
				}
				if (IsObjectMatchHeight(roomObject.Elevation, elevation))
				{
					result.Add(roomObject.ObjectLink);
				}
			}
			else if (roomObject.LevelID >= 0)
			{
				if (roomObject.LevelID == levelID)
				{
					result.Add(roomObject.ObjectLink);
				}
			}
			else if (IsObjectMatchLevel(roomObject.ObjectLink, levelID))
			{
				result.Add(roomObject.ObjectLink);
			}
		}
		return result;
	}

	public bool IsObjectMatchLevel(SceneBuilder2.ObjectColliderMem obj, int levelID)
	{
		foreach (var level in levels.Values)
		{
			if (level.id == levelID)
			{
				return IsObjectMatchHeight(obj.pos.y, level.elevation);
			}
		}
		return false;
	}

	/// <summary>
	/// True when objY lies in an open window around height. Example: with height 10, objY 12 gives
	/// 2 and is inside, objY 14 gives 4 and is outside, and objY 0 gives -10 and is outside.
	/// </summary>
	public bool IsObjectMatchHeight(float objY, float height)
	{
		var easDiffDistance = objY - height;
		return easDiffDistance > -9.84252f && easDiffDistance < 3.28084f;
	}

	void OnSceneLoaded(string sceneName)
	{
		var sceneDef = SceneBuilder2.Instance.GetSceneDef();
		roomsLayerID = aux.Singleton<LayersTable>.Instance.GetRoomsLayerID();

		foreach (var def in sceneDef.levels)
		{
			var levelName = def.name;
			// Duplicate names are logged and the first definition is kept. levels is not cleared
			// here, so this relies on OnSceneClosed having run for the previous scene.
			if (levels.ContainsKey(levelName))
			{
				Debug.LogError(" Level with duplicate names: "+def.name);
				continue;
			}
			levels.Add(levelName, def);
		}

		// This local shadows the roomObjects field. It holds the raw layer objects, and it is this
		// list, not the wrappers, that roomsChanged receives.
		var roomObjects = SceneBuilder2.Instance.GetLayersObjectList(roomsLayerID);
		this.roomObjects = new List<RoomWrapper>();
		foreach (var roomObject in roomObjects)
		{
			var roomWrapper = new RoomWrapper(roomObject);

			float level = 0;
			int levelID = -1;
			// A room naming an unknown level keeps elevation 0 and LevelID -1, which sends it to
			// IsObjectMatchLevel in GetObjectsForLevel.
			if (levels.ContainsKey(roomWrapper.Level))
			{
				level = levels[roomWrapper.Level].elevation;
				levelID = levels[roomWrapper.Level].id;
			}
			else
			{
				Debug.LogError(" Level is missing: "+roomWrapper.Level);
			}
			roomWrapper.Elevation = level;
			roomWrapper.LevelID = levelID;
			this.roomObjects.Add(roomWrapper);
		}
		roomsChanged(roomObjects);
	}

	void OnSceneClosed(string sceneName)
	{
		levels.Clear();
		roomObjects.Clear();
		roomsLayerID = -1;
	}
}
