/*
 * Shows room names over the 3D view for rooms whose height matches the current level.
 * RoomsProvider's roomsChanged event replaces the room list and resets one null label slot per
 * room, so slot i belongs to rooms[i]. Create and Clear switch isActive and run RefreshLabels,
 * which spawns, moves and sizes pooled labels or recycles them.
 */
using UnityEngine;
using aux;
using System.Collections.Generic;
using iGUI;
using vim;
using Vector2 = UnityEngine.Vector2;

public class MapRooms : MonoBehaviour
{
    [System.NonSerialized]
    private float roomsLevel;
    [System.NonSerialized]
    private List<SceneBuilder2.ObjectColliderMem> rooms;

    private Camera MainCamera;
    private iGUIMinimap guiMinimap;

    [SerializeField]
    private iGUIElement container;
    [SerializeField]
    private iGUILabel roomLabelPrefab;
    private float MaxRoomsZoom = 30.0f;
    private float MinRoomsZoom = 80.0f;

    private int MinLabelSize = 8;
    private int MaxLabelSize = 14;

    private bool isActive;
    [System.NonSerialized]
    private List<iGUILabel> roomsLabels = new List<iGUILabel>();

    private void Awake()
    {
        guiMinimap = Singleton<iGUIMinimap>.Instance;
        MainCamera = UnityHelpers.Camera3d;
        // Until the first roomsChanged event, rooms is null and the slot list is empty, so
        // RefreshLabels loops over nothing.
        Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;

        if (roomLabelPrefab != null)
        {
            roomLabelPrefab.CreatePool( 10 );
        }
    }

    public void SetRoomsLevel(float height)
    {
        roomsLevel = height;
    }

    public void Create()
    {
        ToggleEnabled(true);
    }

    public void Clear()
    {
        ToggleEnabled(false);
    }

    private void ToggleEnabled(bool enabled)
    {
        isActive = enabled;
        RefreshLabels();
        // RefreshLabels runs first, so on Clear every label is recycled before the container is
        // disabled.
        guiMinimap.roomsLabelsContainer.setEnabled(enabled);
        guiMinimap.roomsLabelsContainer.refreshRect();
    }

    private void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms)
    {

        // All old labels go back to the pool before new slots are made, since the old indices no
        // longer match the new list.
        roomLabelPrefab.RecycleAll( true );
        roomsLabels.Clear();
        this.rooms = rooms;
        for (int i = 0; i < rooms.Count; i++)
        {
            roomsLabels.Add(null);
        }
    }

    private bool RecycleLabel(int i)
    {
        if (roomsLabels[i] != null)
        {
            roomsLabels[i].Recycle(true);
            roomsLabels[i] = null;
            return true;
        }
        return false;
    }

    private bool SpawnLabelIfNull(int i)
    {
        if (roomsLabels[i] == null)
        {
            var newLabel = roomLabelPrefab.Spawn(guiMinimap.roomsLabelsContainer.transform);
            newLabel.label.text = TypeHelper.GetRoomName(rooms[i]);
            roomsLabels[i] = newLabel;        
            return true;
        }
        return false;
    }

    public void RefreshLabels()
    {
        Vector2 containerOffset = container.getAbsoluteRectNonScaled().position;
        var updateFlag = false;
        // Room labels are hidden past size 80, a closer limit than the grid's 180.
        if (MainCamera.orthographicSize > MinRoomsZoom || !isActive)
        {
            for (int i = 0; i < roomsLabels.Count; i++)
            {
                updateFlag |= RecycleLabel(i);
            }
        }
        else
        {
            for (int i = 0; i < roomsLabels.Count; i++)
            {
                var room = rooms[i];
                // Rooms on other levels get no label; IsObjectMatchHeight compares the room's y
                // with roomsLevel.
                bool spawn = Singleton<RoomsProvider>.Instance.IsObjectMatchHeight(room.pos.y, roomsLevel);

                if (spawn)
                {
                    var pos = (Vector2)MainCamera.WorldToScreenPoint(room.pos);
                    // Unlike MapGrid, y is flipped against Height3d before AdoptCameraToUI.
                    pos.y = UnityHelpers.Height3d - pos.y;
                    pos = UnityHelpers.AdoptCameraToUI(pos);

                    // Allows 20 units above and below the screen and 100 left and right, so labels
                    // just past an edge are kept.
                    spawn &= pos.y < UnityHelpers.ui3ScreenHeight + 20 && pos.y > -20 &&  pos.x > -100 && pos.x < UnityHelpers.ui3ScreenWidth + 100;

                    pos -= containerOffset;

                    if (spawn)
                    {
                        updateFlag |= SpawnLabelIfNull(i);
                        roomsLabels[i].setPosition(pos);
                        
                        // Example: size 55 gives t = 0.5, and Lerp(14, 8, 0.5) = 11, so the font
                        // is 11.
                        float t = Mathf.Clamp01((MainCamera.orthographicSize - MaxRoomsZoom) / (MinRoomsZoom - MaxRoomsZoom));
                        roomsLabels[i].style.fontSize = (int)Mathf.Lerp(MaxLabelSize, MinLabelSize, t);
                    }
                }
                // Reached on a height mismatch or an off-screen position; either way, the slot's
                // label, if any, is recycled.
                if (!spawn)
                {
                    updateFlag |= RecycleLabel(i);
                }
            }
        }
        if (updateFlag)
        {
            guiMinimap.roomsLabelsContainer.refreshRect();
        }
    }
}
