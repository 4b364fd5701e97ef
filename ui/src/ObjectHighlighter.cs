/*
 * Tracks which scene colliders are highlighted and how, switching each one's backlight through
 * BackLightWithColor and keeping a dictionary from collider to its color record. HighLightObject
 * and HighLightObjects replace the whole current set. ToggleObjectHightlight adds or removes
 * single entries and flags the added ones as multiselect, so ClearMultiselectHighlight can drop
 * just those. HighlightingChanged is raised once per batch rather than once per object. The static
 * GetRelatives helpers turn a collider or an id into HighlightData for every related collider that
 * SceneBuilder2 reports.
 */
using System;
using System.Collections.Generic;
using aux;
using ui;
using iGUI;
using UnityEngine;
using layers;

public class ObjectHighlighter : MonoBehaviour, ObjectHighlighterInterface 
{
		public static ObjectHighlighter Instance { get { return aux.Singleton<ObjectHighlighter>.Instance; } }
		/// <summary>
		/// HighlightData stores a reference to its HighlightColor, and the dictionary stores that
		/// same reference. Setting multiselect on a HighlightData before it is stored therefore
		/// flags the dictionary entry too.
		/// </summary>
		public class HighlightData
		{
				public SceneBuilder2.ObjectColliderMem obj;
				public HighlightColor data;

				public HighlightData (SceneBuilder2.ObjectColliderMem obj, Color color, bool clash, bool opaque)
				{
						this.obj = obj;
						this.data = new HighlightColor (color, clash, opaque);
				}

				public HighlightData (SceneBuilder2.ObjectColliderMem obj, Color color)
				{
						this.obj = obj;
						this.data = new HighlightColor (color, false, false);
				}

				public Color color {
						get {
								return this.data.color;
						}
				}

				public bool clash {
						get {
								return this.data.clash;
						}
				}

				public bool opaque {
						get {
								return this.data.opaque;
						}
				}

				public bool multiselect
				{
						get { return data.multiselect; }
						set { data.multiselect = value; }
				}
		}

		public class HighlightColor
		{
				public HighlightColor (Color color, bool clash, bool opaque)
				{
						this.color = color;
						this.clash = clash;
						this.opaque = opaque;
				}

				public bool multiselect = false;
				public Color color;
				public bool clash;
				public bool opaque;
		}

		public System.Action HighlightingChanged = delegate() {};

		/// <summary>
		/// Each collider key appears at most once; highlighting it again overwrites its color
		/// record.
		/// </summary>
		readonly Dictionary<SceneBuilder2.ObjectColliderMem, HighlightColor> CurrentHighlightedObjects = new Dictionary<SceneBuilder2.ObjectColliderMem, HighlightColor> ();

		public ObjectHighlighter ()
		{
		}

		/// <summary>
		/// Returns the live dictionary, not a copy, so edits made through it raise no
		/// HighlightingChanged.
		/// </summary>
		public Dictionary<SceneBuilder2.ObjectColliderMem, HighlightColor> GetCurrentHightedObjects()
		{
			return CurrentHighlightedObjects;
		}

		/// <summary>
		/// Each result gets a fresh HighlightColor, so its multiselect is false and editing a
		/// result leaves the stored entries unchanged.
		/// </summary>
		public List<HighlightData> GetCurrentHightedNonMultiselectObjects()
		{
			List<HighlightData> result = new List<HighlightData>();
			foreach (var item in CurrentHighlightedObjects)
			{
				var obj = item.Key;
				var color = item.Value;
				if (!color.multiselect)
				{
					result.Add(new HighlightData(obj, color.color, color.clash, color.opaque));
				}
			}
			return result;
		}

		/// <summary>
		/// Centre of the axis-aligned box enclosing every highlighted sphere (pos ± radius on each
		/// axis). For spheres at (0,0,0) and (4,0,0), both of radius 1, x spans -1..5, giving
		/// centre x = 2. With no highlighted objects it returns false and a zero vector.
		/// </summary>
		public bool GetCenterOfSelectedObjects (out Vector3 center)
		{
				center = Vector3.zero;
				if (CurrentHighlightedObjects.Count == 0) {
						return false;
				}

				var maxVector = new Vector3 (float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
				var minVector = new Vector3 (float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
				foreach (var item in CurrentHighlightedObjects.Keys) {
						var r = new Vector3 (item.radius, item.radius, item.radius);
						var maxSizeVector = item.pos + r;
						var minSizize = item.pos - r;

						if (minSizize.x < minVector.x) {
								minVector.x = minSizize.x;
						}

						if (minSizize.y < minVector.y) {
								minVector.y = minSizize.y;
						}

						if (minSizize.z < minVector.z) {
								minVector.z = minSizize.z;
						}

						if (maxSizeVector.x > maxVector.x) {
								maxVector.x = maxSizeVector.x;
						}

						if (maxSizeVector.y > maxVector.y) {
								maxVector.y = maxSizeVector.y;
						}

						if (maxSizeVector.z > maxVector.z) {
								maxVector.z = maxSizeVector.z;
						}
				}

				center = (maxVector + minVector) * 0.5f;

				return true;
		}

		/// <summary>
		/// Without a SceneBuilder2 this falls back to the given object alone. Otherwise the list
		/// holds whatever relatives SceneBuilder2 reports for it.
		/// </summary>
		public static List<ObjectHighlighter.HighlightData> GetRelatives(SceneBuilder2.ObjectColliderMem obj, Color color, bool clash, bool opaque)
		{
			List<ObjectHighlighter.HighlightData> result = new List<ObjectHighlighter.HighlightData>();
			if (SceneBuilder2.Instance == null)
			{
				ObjectHighlighter.HighlightData data = new ObjectHighlighter.HighlightData (obj, color, clash, opaque);
				result.Add(data);
			}
			else
			{
				string autid;
				var rels = SceneBuilder2.Instance.GetObjectColliderRelatives(obj, out autid);
				result =  rels.ConvertAll(coldr =>
					{
						return new ObjectHighlighter.HighlightData(coldr, color, clash, opaque);
					});
			}
			return result;
		}

		/// <summary>
		/// Unlike the collider overload, this returns an empty list when there is no SceneBuilder2.
		/// </summary>
		public static List<HighlightData> GetRelatives (string autId, Color color, bool clash, bool opaque)
		{
				if (SceneBuilder2.Instance == null) {
						return new List<ObjectHighlighter.HighlightData> ();
				}

				var rels = SceneBuilder2.Instance.GetObjectColliderRelatives (autId);
				var list = rels.ConvertAll (coldr => {
						return new ObjectHighlighter.HighlightData (coldr, color, clash, opaque);
				});

				return list;
		}
		
		public void ClearMultiselectHighlight()
		{
			ClearMultiselectDependentHighlight(true);
		}

		/// <summary>
		/// Keys are collected first because removing entries while enumerating Keys would throw.
		/// The event fires only if at least one entry was removed.
		/// </summary>
		private void ClearMultiselectDependentHighlight(bool multiselect)
		{
			List<SceneBuilder2.ObjectColliderMem> objToRemove = new List<SceneBuilder2.ObjectColliderMem>();
			foreach (var c in CurrentHighlightedObjects.Keys)
			{
				var item = CurrentHighlightedObjects[c];
				if (item.multiselect == multiselect)
				{
					objToRemove.Add(c);
				}
			}

			if (objToRemove.Count > 0)
			{
				foreach(var obj in objToRemove)
				{
					RemoveHighLighting(obj, true);
				}
				HighlightingChanged();
			}
		}

		/// <summary>
		/// An object that is already highlighted is removed, whatever its mode; any other object is
		/// added as multiselect without clearing the rest. The event fires once at the end, even
		/// for an empty list.
		/// </summary>
		public void ToggleObjectHightlight (List<ObjectHighlighter.HighlightData> highlights)
		{
			for (int i = 0; i < highlights.Count; i++) {
				var item = highlights[i];
				var obj = item.obj;
				if (CurrentHighlightedObjects.ContainsKey (obj)) {
					RemoveHighLighting (obj);
				} else {
					item.multiselect = true;
					HighLightObject (item, false);
				}
			}
			HighlightingChanged ();
		}

		/// <summary>
		/// Replaces the whole set. Clearing first raises HighlightingChanged, and the highlight
		/// raises it again, so listeners may see two events.
		/// </summary>
		public void HighLightObject (HighlightData highlight)
		{
				if (CurrentHighlightedObjects.Count > 0) {
						RemoveHighlighting ();
				}
				HighLightObject (highlight, true);
		}

		/// <summary>
		/// A null entry or collider is skipped silently. The callback flag lets batch callers raise
		/// the event only once.
		/// </summary>
		private void HighLightObject (HighlightData highlight, bool callback)
		{
				if (highlight == null || highlight.obj == null) {
						return;
				}

				highlight.obj.BackLightWithColor (true, highlight.color, highlight.clash, highlight.opaque);
				CurrentHighlightedObjects [highlight.obj] = highlight.data;

				if (callback) {
						HighlightingChanged();
				}

		}

		/// <summary>
		/// removeFromDict is false when the caller is enumerating the dictionary and clears it
		/// afterwards.
		/// </summary>
		private void RemoveHighLighting (SceneBuilder2.ObjectColliderMem obj, bool removeFromDict = true)
		{
				if (obj == null) {
						return;
				}

				if (removeFromDict) {
						CurrentHighlightedObjects.Remove (obj);
				}
				obj.BackLightWithColor (false, UnityEngine.Color.blue, false, false);
		}

		/// <summary>
		/// A null or empty list only logs a warning; the current highlight stays unchanged.
		/// </summary>
		public void HighLightObjects (List<HighlightData> highlights)
		{
				if (highlights == null || highlights.Count == 0) {
					Debug.LogWarning("HighLightObjects with empty lists will do nothing");
						return;
				}

				if (CurrentHighlightedObjects.Count > 0) {
						RemoveHighlighting ();
				}

				for (int i = 0; i < highlights.Count; i++) {
						HighLightObject (highlights[i], false);
				}

				HighlightingChanged();
		}

		public void RemoveHighlighting ()
		{
				if (CurrentHighlightedObjects.Count == 0) {
						return;
				}

				// The backlight is switched off per object here, and entries are cleared in one
				// step after the loop, because the loop is enumerating the dictionary.
				foreach (var item in CurrentHighlightedObjects.Keys) {
					RemoveHighLighting(item, false);
				}

				CurrentHighlightedObjects.Clear ();
				HighlightingChanged();
		}
}
