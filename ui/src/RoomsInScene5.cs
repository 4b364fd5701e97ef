/*
 * Room labels for the Unity UI canvas, following the same cycle as RoomsInScene: pooled labels
 * parallel to the room list, a double-click detector stepped in Update, and placement in
 * LateUpdate. Here the range is a fixed 35 units, and sizes follow a cubic curve instead of a
 * linear one. Labels are placed at raw screen coordinates, and their sibling order follows font
 * size. Double clicks are detected but trigger no action.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using iGUI;

using aux;
using ui;
using layers;
using common;
using vim;

using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class RoomsInScene5 : SceneRoomsBase
{
		private const float detectionDist = 35f;
		/// <summary>
		/// As in RoomsInScene, the range test compares against (radius + 35)² when radius2 is the
		/// squared radius.
		/// </summary>
		private const float detectionDistSqr = detectionDist * detectionDist;

		const float IconSizeMin = 10;
		float IconSizeMax;

		const float maxFontDist = 0.3f;
		const int minFont = 6, maxFont = 55;

		[SerializeField]
		private RectTransform roomsContainer;

		[SerializeField]
		private SceneRoom5 roomLabelPrefab;

		[NonSerialized]
		List<SceneRoom5> roomsLabels = new List<SceneRoom5>();

		[NonSerialized]
		List<SceneBuilder2.ObjectColliderMem> rooms;

		IEnumerator doubleClick = null;

		bool labelsEnabled;

		void Awake ()
		{
				if (roomLabelPrefab != null) {
						roomLabelPrefab.CreatePool (10);
				}

				Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;

				doubleClick = DoubleClick (DoubleClickAction);
		}

		private void Start ()
		{
				// A fixed icon size at the closest range, not read from the prefab.
				IconSizeMax = 120;
		}

		#region implemented abstract members of SceneRoomsBase

		public override void Show ()
		{
				labelsEnabled = true;
		}

		public override void Hide ()
		{
				HideAllLabels ();
				labelsEnabled = false;
		}

		void HideAllLabels ()
		{
				for (int i = 0; i < roomsLabels.Count; i++) {
						RecycleLabel (i);
				}
		}

		#endregion

		private void HandleRoomsChanged (List<SceneBuilder2.ObjectColliderMem> rooms)
		{
				roomLabelPrefab.RecycleAll ();
				this.rooms = rooms;

				roomsLabels.Clear ();
				for (int i = 0; i < rooms.Count; i++) {
						roomsLabels.Add (null);
				}
		}

		void Update ()
		{
				if (labelsEnabled) {
						doubleClick.MoveNext ();
				}
		}

		void LateUpdate ()
		{
				if (labelsEnabled) {
						PositionRoomsLabels ();
				}
		}

		void DoubleClickAction (Vector2 mousepos)
		{
		}

		bool RecycleLabel (int i)
		{
				if (roomsLabels [i] != null) {
						roomsLabels [i].Recycle ();
						roomsLabels [i] = null;
						return true;
				}
				return false;
		}

		bool SpawnLabelIfNull (int i)
		{
				if (roomsLabels [i] == null) {
						var label = roomLabelPrefab.Spawn (roomsContainer.transform);
						label.label.text = TypeHelper.GetRoomName (rooms [i]);
						roomsLabels [i] = label;
						return true;
				}
				return false;
		}

		IEnumerator DoubleClick (Action<Vector2> onDoubleClick)
		{
				const float doubleClickThresholdDistanceSqr = 40 * 40;
				const float doubleClickInterval = 0.35f;

				var doubleClickOrigin = Vector3.zero;
				var firstClickTime = 0f;

				while (true) {
						if (Input.GetMouseButtonDown (0)) {

								if (Time.time - firstClickTime > doubleClickInterval) {

										// Raw screen mouse coordinates are used here; no UI y-flip
										// follows.
										doubleClickOrigin = UnityHelpers.screenMousePosition;
										firstClickTime = Time.time;

								} else {
										firstClickTime = 0f;

										if ((UnityHelpers.screenMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr) {
												if (onDoubleClick != null) {
														onDoubleClick ((Vector2)doubleClickOrigin);
												}
										}
								}

						}

						yield return null;
				}
		}

		void PositionRoomsLabels ()
		{
				if (UnityHelpers.Camera3d == null) { return; }

				bool needRefreshRect = false;

				var cam = UnityHelpers.Camera3d;
				var camPos = cam.transform.position;

				var camSettings = Singleton<SettingsService>.Instance.CurrentSettings;
				var camera3dHeightOffset = camSettings.CameraHeight;
				var cameraYOrigin = camera3dHeightOffset - 0.5f;

				for (int i = 0; i < rooms.Count; i++) {
						var col = rooms [i];

						var inRange = Singleton<RoomsProvider>.Instance.IsObjectMatchHeight (col.pos.y, camPos.y);

						var pos = col.pos;
						pos.y += cameraYOrigin;
						var camCenterVector = pos - camPos;
						inRange &= ((camCenterVector).sqrMagnitude < ((col.radius2 + 2 * col.radius * detectionDist + detectionDistSqr)));

						if (inRange) {

								var camRelativePos3 = cam.WorldToScreenPoint (pos);
								if (camRelativePos3.z > 0) // not behind
								{
										needRefreshRect = SpawnLabelIfNull (i) || needRefreshRect;
										var room = roomsLabels [i];

										var distTo = camCenterVector.magnitude;
										// Distance here is measured to the room's centre, not its
										// surface. At distance 17.65, (17.65 - 0.3) / 34.7 = 0.5,
										// so t = 0.5 and the font is 6 + 49 × 0.125 = 12.125,
										// truncated to 12.
										var sdist = Mathf.Clamp01 ((distTo - maxFontDist) / (detectionDist - maxFontDist));
										var font = (int)func (maxFont, minFont, 1-sdist);
										room.label.fontSize = font;

										var icoSize = func (IconSizeMax, IconSizeMin, 1-sdist);

										room.icon.rectTransform.sizeDelta = new Vector2 (icoSize, icoSize);

										// The screen point's z is dropped by the conversion to the
										// 2D anchored position.
										room.container.anchoredPosition = camRelativePos3;
										// Larger fonts get lower sibling indices; for example,
										// font 55 goes to index 0 and font 6 to index 49.
										room.container.SetSiblingIndex(maxFont - font);
								} else {
										inRange = false;
								}
						}

						if (!inRange) {
								needRefreshRect = RecycleLabel (i) || needRefreshRect;
						}
				}
		}

		/// <summary>
		/// Cubic ease from min at t = 0 to max at t = 1. Sizes stay near min until t approaches 1;
		/// for example, t = 0.5 covers only an eighth of the range.
		/// </summary>
		float func (float max, float min, float t)
		{
				return min + (max - min) * t * t * t;
		}
}
