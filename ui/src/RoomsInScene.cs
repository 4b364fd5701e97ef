/*
 * Draws a pooled label over each nearby room in the 3D view and selects a room when its label is
 * double-clicked. Rooms come from RoomsProvider. roomsLabels runs parallel to that list and holds
 * a spawned label or null for each room. While Show is in effect, Update steps a double-click
 * detector and LateUpdate positions, sizes and orders the labels. Labels are spawned when a room
 * comes into range and in front of the camera, and recycled otherwise. Labels drawn nearer to the
 * camera get larger fonts and icons, and that font size also decides which label wins a click.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using iGUI;

using aux;
using ui;
using layers;
using common;
using vim;

using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class RoomsInScene : SceneRoomsBase
{
		/// <summary>
		/// A room's label is shown while the camera is within the room's radius plus detectionDist,
		/// which is 12 + 16 = 28.
		/// </summary>
		const float detectionDiff = 16f;
		const float distOpaque = 12f, 
					detectionDist = distOpaque + detectionDiff;
		const float distOpaqueSqr = distOpaque * distOpaque, 
					detectionDistSqr = detectionDist * detectionDist;

		const float IconSizeMin = 10;
		/// <summary>
		/// Read from the label prefab's width in Start; this is the icon size for labels at the
		/// closest range.
		/// </summary>
		float IconSizeMax;

		const float maxFontDist = 3f;
		const int minFont = 8, maxFont = 24;

		[SerializeField]
		private iGUIElement roomsContainer;

		[SerializeField]
		private SceneRoom roomLabelPrefab;

		/// <summary>
		/// Index i holds the label for rooms[i], or null while that room has no label.
		/// </summary>
		[NonSerialized]
		List<SceneRoom> roomsLabels = new List<SceneRoom>();

		[NonSerialized]
		List<SceneBuilder2.ObjectColliderMem> rooms;

		/// <summary>
		/// This detector keeps its own state between frames and is stepped only in Update while
		/// labels are enabled.
		/// </summary>
		IEnumerator doubleClick = null;

		bool labelsEnabled = false;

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
				IconSizeMax = roomLabelPrefab.container.positionAndSize.width;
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

				roomsContainer.refreshRect ();
		}

		#endregion

		/// <summary>
		/// Every pooled label is recycled and the list is refilled with one null per room, keeping
		/// it the same length as rooms.
		/// </summary>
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

		/// <summary>
		/// LateUpdate runs after every Update, so labels are placed using this frame's camera pose.
		/// </summary>
		void LateUpdate ()
		{
				if (labelsEnabled) {
						PositionRoomsLabels ();
				}
		}

		void DoubleClickAction (Vector2 mousepos)
		{
				// The mouse y runs from the bottom of the screen, but the label rectangles measure
				// from the top, so y is flipped first.
				mousepos.y = UnityHelpers.ui3ScreenHeight - mousepos.y;

				var roomsIn = new List<SceneRoomWrapper> ();
				for (int i = 0; i < roomsLabels.Count; i++) {
						SceneRoom room = roomsLabels [i];
						if (room != null) {
								if (room.container.getAbsoluteRectNonScaled ().Contains (mousepos)) {
										roomsIn.Add (new SceneRoomWrapper () {
												room = room,
												index = i
										});
								}
						}
				}

				if (roomsIn.Count > 0) {
						Singleton<ToolTip>.Instance.BacklightObject (null, false);
						// Sorted by descending font size, so the first entry is the largest label
						// under the cursor, which is the nearest room.
						roomsIn.Sort ((a, b) => {
								return b.room.label.style.fontSize.CompareTo (a.room.label.style.fontSize);	
						});

						var col = rooms [roomsIn [0].index];
						Singleton<ToolTip>.Instance.SceneObject = col;
						Singleton<ToolTip>.Instance.NotifySelectedObjectChanged(col);

						var roomsW = Singleton<RoomsWindow>.Instance;
						// Clicking a room label clears any current item selection in the rooms
						// window if it is visible, otherwise in the layer items window.
						if (roomsW.Visible) {
								if (roomsW.HasSelectedItem ()) {
										roomsW.UnselectCurrentItem ();
								}
						} else {
								var layerItmW = Singleton<LayerItemsWindow>.Instance;
								if (layerItmW.Visible && layerItmW.HasSelectedItem ()) {
										layerItmW.UnselectCurrentItem ();
								}
						}
				}
		}

		private class SceneRoomWrapper
		{
				public SceneRoom room;
				public int index;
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
						label.label.label.text = TypeHelper.GetRoomName (rooms [i]);
						roomsLabels [i] = label;
						return true;
				}
				return false;
		}

		/// <summary>
		/// The first click records its time and position. A second click within 0.35 s resets the
		/// timer and fires when it lands within 40 px of the first. For example, clicks at 1.00 s
		/// and 1.20 s, 10 px apart, fire; a second click at 1.40 s starts a new pair instead.
		/// </summary>
		IEnumerator DoubleClick (Action<Vector2> onDoubleClick)
		{
				const float doubleClickThresholdDistanceSqr = 40 * 40;
				const float doubleClickInterval = 0.35f;

				var doubleClickOrigin = Vector3.zero;
				var firstClickTime = 0f;

				while (true) {
						if (Input.GetMouseButtonDown (0)) {

								if (Time.time - firstClickTime > doubleClickInterval) {

										doubleClickOrigin = UnityHelpers.ui3MousePosition;
										firstClickTime = Time.time;

								} else {

										// Resetting to 0 makes a third quick click count as the
										// first click of a new pair.
										firstClickTime = 0f;

										if ((UnityHelpers.ui3MousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr) {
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
				if (UnityHelpers.Camera3d == null) {
						return;
				}

				bool needRefreshRect = false;

				var cam = UnityHelpers.Camera3d;
				var camPos = cam.transform.position;

				var camSettings = Singleton<SettingsService>.Instance.CurrentSettings;
				var camera3dHeightOffset = camSettings.CameraHeight;
				// Label anchors are raised by the configured camera height minus 0.5 above each
				// room's position.
				var cameraYOrigin = camera3dHeightOffset - 0.5f;

				for (int i = 0; i < rooms.Count; i++) {
						var col = rooms [i];

						var inRange = Singleton<RoomsProvider>.Instance.IsObjectMatchHeight (col.pos.y, camPos.y);

						var pos = col.pos;
						pos.y += cameraYOrigin;
						var camCenterVector = pos - camPos;
						// The bound is r² + 2·r·28 + 28², which is (radius + 28)² when radius2 is
						// the squared radius. A room of radius 2 would then show its label within
						// 30 units.
						inRange &= ((camCenterVector).sqrMagnitude < ((col.radius2 + 2 * col.radius * detectionDist + detectionDistSqr)));

						if (inRange) {

								var camRelativePos = cam.WorldToScreenPoint (pos);
								if (camRelativePos.z > 0) // not behind
								{
										needRefreshRect |= SpawnLabelIfNull (i);
										var room = roomsLabels [i];

										// Screen-point y is flipped to the UI's top-origin
										// coordinates before being adapted to UI scale.
										camRelativePos.y = UnityHelpers.Height3d - camRelativePos.y;
										camRelativePos = UnityHelpers.AdoptCameraToUI (camRelativePos);

										var distTo = camCenterVector.magnitude;
										// Normalised distance measured from the room's surface. At
										// distance 10 with radius 2, (10 - 2 - 3) / (28 - 3) =
										// 0.2, so the font is Lerp(24, 8, 0.2) = 20.8, truncated
										// to 20.
										var sdist = Mathf.Clamp01 ((distTo - col.radius - maxFontDist) / (detectionDist - maxFontDist));
										var font = (int)Mathf.Lerp (maxFont, minFont, sdist);
										room.label.style.fontSize = font;

										var icoSize = (int)Mathf.Lerp (IconSizeMax, IconSizeMin, sdist);
										room.icon.setPositionAndSize (new Rect (0.5f, 0.5f, icoSize, icoSize));

										room.container.setPosition (camRelativePos);

										// Using the font size as the order ties a label's draw
										// order to its closeness.
										room.container.order = font;
								} else {
										inRange = false;
								}
						}

						if (!inRange) {
								needRefreshRect |= RecycleLabel (i);
						}
				}

				// The container's rectangle is refreshed only when a label was spawned or recycled
				// this frame.
				if (needRefreshRect) {
						roomsContainer.refreshRect ();
				}
		}
}
