using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Layers table for hits filters.
/// </summary>
public class LayersTable : MonoBehaviour
{
    public static LayersTable Instance { get { return aux.Singleton<LayersTable>.Instance; } }
    public enum LayersType { rooms = 1 } // the layers window passes 0
    /// <summary>
    /// Count of state kinds stored in a packet (visible and opaque).
    /// </summary>
    private const int TYPES_STATE = 2;

    /// <summary>
    /// Count of layers stored in one byte.
    /// </summary>
    private const int BIT_STEP = 8;

    /// <summary>
    /// Table Layer State.
    /// </summary>
    public class LayerState
    {
        /// <summary>
        /// Create a new instance of <see cref="LayerState"/>.
        /// </summary>
        /// <param name="id">Id state.</param>
        /// <param name="title">Title state.</param>
        public LayerState(int id, string title)
        {
            // A new layer starts visible, opaque and passive. UpdateLayersList2 later sets Passive
            // from the scene mask.
            visible = true;
            opaque = true;
            passive = true;

            Id = id;
            Title = title;
        }

        /// <summary>
        /// Title state.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Id state.
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// Event of change state.
        /// </summary>
        public event Action changed;

        private bool visible;

        /// <summary>
        /// Visible state without event.
        /// </summary>
        public bool VisibleSilence
        {
            // The Silence setters update the view but never raise changed. They are used so the
            // public setters can compare the old and new values.
            get { return visible; }
            set
            {
                visible = value;
                if (View != null)
                {
                    View.Visible = visible;
                }
            }
        }

        /// <summary>
        /// Visible state.
        /// </summary>
        public bool Visible
        {
            get { return VisibleSilence; }
            set
            {
                bool old = VisibleSilence;
                VisibleSilence = value;

                // changed fires only on a real change, so assigning the same value is silent.
                if (old == VisibleSilence)
                {
                    return;
                }

                if (changed != null)
                {
                    changed();
                }
            }
        }

        private bool opaque;

        /// <summary>
        /// Opaque state without event.
        /// </summary>
        public bool OpaqueSilence
        {
            get { return opaque; }
            set
            {
                opaque = value;
                if (View != null)
                {
                    View.Opaque = opaque;
                }
            }
        }

        /// <summary>
        /// Opaque state.
        /// </summary>
        public bool Opaque
        {
            get { return OpaqueSilence; }
            set
            {
                bool old = OpaqueSilence;
                OpaqueSilence = value;

                if (old == OpaqueSilence)
                {
                    return;
                }

                if (changed != null)
                {
                    changed();
                }
            }
        }

        private bool passive;

        /// <summary>
        /// Passive state without event.
        /// </summary>
        public bool PassiveSilence
        {
            get { return passive; }
            set
            {
                passive = value;
                if (View != null)
                {
                    View.Passive = passive;
                }
            }
        }

        /// <summary>
        /// Passive state.
        /// </summary>
        public bool Passive
        {
            get { return PassiveSilence; }
            set
            {
                bool old = PassiveSilence;
                PassiveSilence = value;

                if (old == PassiveSilence)
                {
                    return;
                }

                if (changed != null)
                {
                    changed();
                }
            }
        }

        /// <summary>
        /// Layer view.
        /// </summary>
        public layers.LayerElement View { get; set; }
    }

    /// <summary>
    /// Packed layers state.
    /// </summary>
    public struct PacketStates
    {
        /// <summary>
        /// States of layers.
        /// </summary>
        public byte[] bytes;

        /// <summary>
        /// Create a new instance of <see cref="PacketStates"/>.
        /// </summary>
        /// <param name="countStates">Count layers.</param>
        public PacketStates(int countStates)
        {
            // Size is count / 8 + 1 bytes per state kind, so an exact multiple of 8 still gets one
            // extra byte. For example, 16 layers give 3 bytes per kind and 6 bytes in total, and 0
            // layers give 1 byte per kind and 2 in total.
            int size = countStates / BIT_STEP + 1; // One byte per BIT_STEP layers
            // The visible bits fill the first half of the array and the opaque bits fill the
            // second half, so the array length is always even.
            bytes = new byte[size * TYPES_STATE];
        }

        /// <summary>
        /// Create a new instance of <see cref="PacketStates"/> by bytes.
        /// </summary>
        /// <param name="bytes">Bytes packet.</param>
        public PacketStates(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    /// <summary>
    /// Event - state layers changed.
    /// </summary>
    public event Action<PacketStates> StatesChanged = null;

    /// <summary>
    /// Table states for each layers.
    /// </summary>
    public IList<LayerState> layersStates = new List<LayerState>();
    
    /// <summary>
    /// Generated visibility group.
    /// </summary>
    private vim.VisGroup _visibilityGroup;

    /// <summary>
    /// Cache category index by id.
    /// </summary>
    private IDictionary<string, int> cateforyId2LayerIndexCache = new Dictionary<string, int>();

    /// <summary>
    /// Next call 'VisibilityGroup' generate new.
    /// </summary>
    private bool statesAreDirty = true;

    /// <summary>
    /// Storage of layers opaque values.
    /// </summary>
    private IDictionary<int, bool> transparencyStorage = new Dictionary<int, bool>();

    /// <summary>
    /// Layer ID for rooms.
    /// </summary>
    private int roomsLayerID = int.MinValue;

    /// <summary>
    /// Default layers list.
    /// </summary>
    private static string[] _layerslist = new string[]
    {
        "TOPOGRAPHY", "WALLS", "FLOORS", "CEILINGS", "ROOFS", "PADS", "STAIRS", "COLUMNS",
        "RAILINGS", "DOORS", "WINDOWS", "FURNITURE", "PLANTING", "ENTOURAGE", "ACCESSORIES", "ANOTHER",
    };

    /// <summary>
    /// Initialization.
    /// </summary>
    private void Awake()
    {
        //Clear and update table layers when the scene changes.
        aux.Singleton<SceneLoader>.Instance.SceneLoaded += (scene) =>
        {
            UpdateLayersList();
            // The rooms id is cleared after the reload so that GetRoomsLayerID searches the new
            // scene.
            roomsLayerID = int.MinValue;
        };

        //When table layers changes then we mark 'VisibilityGroup' for updates.
        StatesChanged += (packet) => { statesAreDirty = true; };
    }

    /// <summary>
    /// Getting a category index (layers state index) by category id.
    /// </summary>
    /// <param name="categoryId">The identifier of the category (usually the name of the category).</param>
    /// <returns>If -1 then no category found.</returns>
    private int getCategoryIndex(string categoryId)
    {
        int r;
        if (cateforyId2LayerIndexCache.TryGetValue(categoryId, out r))
        {
            return r;
        }

        Debug.LogWarning("can't find category: " + categoryId);

        return -1;
    }

    /// <summary>
    /// Is the specified group object implicit default.
    /// </summary>
    /// <param name="x">The checked group object.</param>
    /// <returns>True, if the specified group is implicit default.</returns>
    private static bool IsDefault(vim.VisGroup x)
    {
        // Если null считаем что default.
        if (x == null)
        {
            return true;
        }

        // Если тип не root тогда не default
        if (x.type != vim.VisGroup.GroupType.Root)
        {
            return false;
        }

        // Если имя не root то не default.
        if (x.name != "Root")
        {
            return false;
        }

        // Если флаги не visible тогда не default.
        if (x.flags != vim.VisGroup.Flags.Visible)
        {
            return false;
        }

        // Если childs null то default.
        if (x.childs == null)
        {
            return true;
        }

        // Пробегаемся по всем детям и проверяем от них те же самые флаги и что sub category.
        foreach (vim.VisGroup child in x.childs)
        {
            // Если тип не sub category значит не default.
            if (child.type != vim.VisGroup.GroupType.Category)
            {
                return false;
            }

            // Если флаги отличаются то не default.
            if (child.flags != x.flags)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compare visibility group x with y.
    /// </summary>
    /// <param name="x">Checked visibility group.</param>
    /// <param name="y">Checked visibility group.</param>
    /// <returns>True, then visibilities identically.</returns>
    public bool CompareCategory(vim.VisGroup x, vim.VisGroup y)
    {
        // Если одинаковы указатели.
        if (x == y)
        {
            return true;
        }

        // Если null проверяем на default.
        if (x == null || y == null)
        {
            // A null group counts as equal to anything that is default. IsDefault returns true for
            // null, so when both sides are null this also returns true.
            return IsDefault(x) && IsDefault(y);
        }

        // Если имена отличаются то разные.
        if (x.name != y.name || x.name != "Root")
        {
            return false;
        }

        // Если типы не одинаковые то разные.
        if (x.type != y.type || x.type != vim.VisGroup.GroupType.Root)
        {
            return false;
        }

        // Если null у обоих элементов childs то сравниваем flags.
        if (x.childs == null && y.childs == null)
        {
            return x.flags == y.flags;
        }

        // Если у одного из элемента empty а у другого childs null
        if (x.childs != null && x.childs.Count == 0 && y.childs == null)
        {
            return x.flags == y.flags;
        }

        // Если у одного из элемента empty а у другого childs null
        if (y.childs != null && y.childs.Count == 0 && x.childs == null)
        {
            return x.flags == y.flags;
        }

        // Проверим на соответствия первой иерархии
        if (x.childs != null)
        {
            for (int i = 0; i < x.childs.Count; i++)
            {
                vim.VisGroup cx = x.childs[i];
                if (cx.type != vim.VisGroup.GroupType.Category)
                {
                    return false;
                }

                vim.VisGroup cy = y.childs == null ? null : y.childs.Find(c => c.name == cx.name);
                if (cy == null)
                {
                    // A subcategory missing on one side is treated as inheriting that side's root
                    // flags.
                    if (cx.flags != y.flags)
                    {
                        return false;
                    }

                    continue;
                }

                if (cy.type != vim.VisGroup.GroupType.Category || cy.flags != cx.flags)
                {
                    return false;
                }
            }
        }

        // Проверки на соответствия второй иерархии.
        if (y.childs != null)
        {
            for (int i = 0; i < y.childs.Count; i++)
            {
                vim.VisGroup cy = y.childs[i];
                if (cy.type != vim.VisGroup.GroupType.Category)
                {
                    return false;
                }

                // Children already found in x were checked in the first loop, so only names
                // missing from x are compared here, against x's root flags.
                vim.VisGroup cx = x.childs == null ? null : x.childs.Find(c => c.name == cy.name);
                if (cx != null)
                {
                    continue;
                }

                if (cy.flags != x.flags)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Update layers list.
    /// </summary>
    private void UpdateLayersList()
    {
        if (SceneBuilder2.Instance != null)
        {
            UpdateLayersList2();
        }
    }

    /// <summary>
    /// Set visibility scene from visibility group.
    /// </summary>
    /// <param name="root">Visibility group.</param>
    public void SetSceneVisibility(vim.VisGroup root)
    {
        bool isRoot = root != null && root.type == vim.VisGroup.GroupType.Root;

        // A non-root or null group means fully visible and opaque for every layer. The root flag
        // is applied to all layers first, and then each listed subcategory overrides its own
        // layer.
        bool visibility = !isRoot || root.flags != vim.VisGroup.Flags.None;
        bool opaque = !isRoot || root.flags != vim.VisGroup.Flags.Transparent;
        SetVisibilityAndOpaque(visibility, opaque);

        // Если childs нет то дальше ничего не меняем.
        if (!isRoot || root.childs == null)
        {
            return;
        }

        // Пробегаемся по детям.
        foreach (vim.VisGroup child in root.childs)
        {
            // Если не категории пропускаем.
            if (child.type != vim.VisGroup.GroupType.Category)
            {
                continue;
            }

            // Получаем id по имени категории.
            int id = getCategoryIndex(child.name);
            // Unknown category names are logged by getCategoryIndex and skipped.
            if (id == -1)
            {
                continue;
            }

            // Устанавливаем видимость для категории.
            visibility = child.flags != vim.VisGroup.Flags.None;
            opaque = child.flags != vim.VisGroup.Flags.Transparent;
            SetVisibilityAndOpaque(id, visibility, opaque);
        }
    }

    /// <summary>
    /// Current visibility group.
    /// </summary>
    public vim.VisGroup VisibilityGroup
    {
        get
        {
            // The group is rebuilt lazily and only when it is missing or marked dirty. Between
            // rebuilds, callers share the same instance.
            if (_visibilityGroup == null || statesAreDirty)
            {
                _visibilityGroup = GenerateVisibilityGroup();
                statesAreDirty = false;
            }

            return _visibilityGroup;
        }
    }

    /// <summary>
    /// Generate visibility group from states.
    /// </summary>
    /// <returns>New visibility group.</returns>
    private vim.VisGroup GenerateVisibilityGroup()
    {
        // Если ничего нет возвращаем null
        if (layersStates == null || layersStates.Count == 0)
        {
            return null;
        }

        // В основнном мы будем создавать корневой visibility group.
        var defFlag = vim.VisGroup.Flags.Visible;

        // Обычно объем структуры impicit default.
        var r = default(vim.VisGroup);

        // Пробегаемся и формируем группы.
        r = new vim.VisGroup()
        {
            name = "Root",
            type = vim.VisGroup.GroupType.Root,
            flags = defFlag,
            childs = null,
        };
        foreach (LayerState state in layersStates)
        {
            // Hidden takes priority over transparency. A hidden layer is written as HiddenChilds
            // whatever its opaque flag is.
            var f = state.Visible
                    ? state.Opaque
                        ? vim.VisGroup.Flags.Visible
                        : vim.VisGroup.Flags.Transparent
                    : vim.VisGroup.Flags.None;

            // Если флаги совпадают с темплейтными тогда не сохраняем. Нет смысла.
            if (f == defFlag)
            {
                continue;
            }

            // Создаем подкатегорию.
            var child = new vim.VisGroup()
            {
                name = state.Title,
                type = vim.VisGroup.GroupType.Category,
                flags = f,
            };

            // Если childs нет мы это исправляем.
            if (r.childs == null)
            {
                r.childs = new List<vim.VisGroup>()
                {
                    child,
                };
            }
            else
            {
                // Вносим в родительскую группу пришедшую подкатегорию.
                r.childs.Add(child);
            }
        }

        return r;
    }

    /// <summary>
    /// Set visibility layers.
    /// </summary>
    /// <param name="visibility">New value.</param>
    public void SetVisibility(bool visibility, bool bRaiseEvent = true)
    {
        bool hasChanged = false;
        foreach (LayerState state in layersStates)
        {
            // Passive layers keep their flags in bulk changes, but the scene call below still uses
            // index -1 for the whole scene.
            if (state.Passive)
            {
                continue;
            }

            // hasChanged is computed before the assignment, because after it the values would
            // already match.
            hasChanged |= (state.Visible != visibility);
            state.Visible = visibility;
        }

        if (SceneBuilder2.Instance != null)
        {
            SetVisibility2(visibility);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Visibility state for layer index.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <returns>True if visibility.</returns>
    public bool IsVisibile(int indx)
    {
        if (indx < 0 || indx >= layersStates.Count)
        {
            return false;
        }

        // A passive layer is never reported as visible, and an out-of-range index counts as not
        // visible.
        return !layersStates[indx].Passive && layersStates[indx].Visible;
    }

    /// <summary>
    /// Set visibility specific layer.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <param name="visibility">New value.</param>
    public void SetVisibility(int indx, bool visibility, bool bRaiseEvent = true)
    {
        if (indx < 0 || indx >= layersStates.Count)
        {
            return;
        }

        var state = layersStates[indx];
        bool hasChanged = (state.Visible != visibility);
        state.Visible = visibility;

        if (SceneBuilder2.Instance != null)
        {
            SetVisibility2(indx, visibility);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Storing and saving transparency status.
    /// </summary>
    public void StoreTransparency()
    {
        // Если стейт ранее был запомнен не сохраняем заново.
        if (transparencyStorage.Count > 0)
        {
            // The first snapshot is kept until ResetTransparency is called, so nested stores do
            // not overwrite it.
            return;
        }

        // Сохраняем
        foreach (LayerState state in layersStates)
        {
            transparencyStorage.Add(state.Id, state.Opaque);
        }
    }

    /// <summary>
    /// Reset transparency storage.
    /// </summary>
    public void ResetTransparency()
    {
        // Очищаем хранилище
        transparencyStorage.Clear();
    }

    /// <summary>
    /// Restoring transparency status.
    /// </summary>
    public void RestoreTransparency()
    {
        bool hasChanged = false;
        foreach (LayerState state in layersStates)
        {
            if (transparencyStorage.ContainsKey(state.Id))
            {
                // The event fires whenever anything was stored, even if no opacity actually
                // changed.
                hasChanged = true;
                // The stored dictionary is keyed by LayerState.Id, which is passed here as a list
                // index. The two only match because UpdateLayersList2 assigns each Id from its
                // position in the list.
                SetOpaque(state.Id, transparencyStorage[state.Id], false);
            }
        }

        if (hasChanged && StatesChanged != null)
        {
            StatesChanged(GetToPackedStates());
        }

        // The snapshot is cleared afterwards, so the next StoreTransparency takes a fresh one.
        ResetTransparency();
    }

    /// <summary>
    /// Set opaque layers.
    /// </summary>
    /// <param name="opaque">New value.</param>
    public void SetOpaque(bool opaque, bool bRaiseEvent = true)
    {
        bool hasChanged = false;
        foreach (LayerState state in layersStates)
        {
            if (state.Passive)
            {
                continue;
            }

            hasChanged |= (state.Opaque != opaque);
            state.Opaque = opaque;
        }

        if (SceneBuilder2.Instance != null)
        {
            SetTransparency2(opaque);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Set visibility and opaque for all layers.
    /// </summary>
    /// <param name="visibility">Visibility value.</param>
    /// <param name="opaque">Opaque value.</param>
    public void SetVisibilityAndOpaque(bool visibility, bool opaque, bool bRaiseEvent = true)
    {
        bool hasChanged = false;
        foreach (LayerState state in layersStates)
        {
            if (state.Passive)
            {
                continue;
            }

            hasChanged |= (state.Visible != visibility || state.Opaque != opaque);
            state.Visible = visibility;
            state.Opaque = opaque;
        }

        if (SceneBuilder2.Instance != null)
        {
            SetVisibility2(visibility);
            SetTransparency2(opaque);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Transparent layer state for index layer.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <returns>True if transparent.</returns>
    public bool IsTransparent(int indx)
    {
        if (indx < 0 || indx >= layersStates.Count)
        {
            // An out-of-range index is reported as transparent, yet a passive layer is reported as
            // not transparent.
            return true;
        }

        return !layersStates[indx].Passive && !layersStates[indx].Opaque;
    }

    /// <summary>
    /// Set opaque specific layer.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <param name="opaque">New value.</param>
    public void SetOpaque(int indx, bool opaque, bool bRaiseEvent = true)
    {
        if (indx < 0 || indx >= layersStates.Count)
        {
            return;
        }

        var state = layersStates[indx];
        bool hasChanged = (state.Opaque != opaque);
        state.Opaque = opaque;

        if (SceneBuilder2.Instance != null)
        {
            SetTransparency2(indx, opaque);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Set visibility and opaque specific layer.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <param name="visibility">Visibility value.</param>
    /// <param name="opaque">Opaque value.</param>
    public void SetVisibilityAndOpaque(int indx, bool visibility, bool opaque, bool bRaiseEvent = true)
    {
        if (indx < 0 || indx >= layersStates.Count)
        {
            return;
        }

        var state = layersStates[indx];
        bool hasChanged = (state.Visible != visibility || state.Opaque != opaque);
        state.Visible = visibility;
        state.Opaque = opaque;

        if (SceneBuilder2.Instance != null)
        {
            SetVisibility2(indx, visibility);
            SetTransparency2(indx, opaque);
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Gets layer ID for rooms.
    /// </summary>
    public int GetRoomsLayerID()
    {
        // Если ID найден то возаращем его.
        if (roomsLayerID != int.MinValue)
        {
            return roomsLayerID;
        }

        // Получаем все элементы сцены.
        List<SceneBuilder2.ObjectColliderMem> objects = SceneBuilder2.Instance.GetAllObjects();

        // Проверяем есть ли семантики или типы объекта нам важны.
        bool isSemantic = SceneBuilder2.Instance.ExistSemanticTypes();

        // Функция берет из IFCObject тип или семантику.
        Func<SceneBuilder2.ObjectColliderMem, bool, int> getLayerId = (item, getTypeAsSemantic) =>
        {
            // The id is the semantic type when semantics exist, otherwise the object type cast to
            // int.
            return getTypeAsSemantic ? item.def.semanticType : (int)item.def.objectType;
        };

        // Пробегаемся по всем объектам и ищем 'IfcSpace'.
        foreach (SceneBuilder2.ObjectColliderMem obj in objects)
        {
            // Пропускаем если объект null.
            if (obj == null)
            {
                continue;
            }

            // Меняем на пустую строку чтобы не было проблем далее на равно.
            if (obj.GetColliderDef().family_name == null)
            {
                obj.GetColliderDef().family_name = string.Empty;
            }

            // Смотрим на имя семьи и определяем подходящий этой семье слой.
            if (obj.GetColliderDef().family_name == "Rooms")
            {
                roomsLayerID = getLayerId(obj, isSemantic);
            }

            // Выходим если найдено.
            if (roomsLayerID != int.MinValue)
            {
                break;
            }
        }

        return roomsLayerID;
    }

    /// <summary>
    /// Getting packed state of states.
    /// </summary>
    /// <returns>Packed states.</returns>
    public PacketStates GetToPackedStates()
    {
        // Если state нет то возвращаем null.
        if (layersStates == null)
        {
            // A null table still yields a 2-byte packet of zeros rather than a null array.
            return new PacketStates(0);
        }

        // Формируем packet стейтов.
        var states = new PacketStates(layersStates.Count);
        int bIndx = 0;
        // The opaque bits start right after the visible half. With 16 layers the array is 6 bytes
        // long, so the opaque bits begin at byte 3.
        int bIndx2 = states.bytes.Length / TYPES_STATE;
        int bit = 0;
        for (int i = 0; i < layersStates.Count; i++)
        {
            // Visible bit.
            if (layersStates[i].Visible)
            {
                // Layer i goes to bit i % 8 of byte i / 8 in its half. For example, layer 10 sets
                // bit 2 of byte 1 for visibility and bit 2 of byte 4 for opacity.
                states.bytes[bIndx] |= (byte)(1 << bit);
            }

            // Opaque bit.
            if (layersStates[i].Opaque)
            {
                states.bytes[bIndx2] |= (byte)(1 << bit);
            }

            bit++;
            if (bit == BIT_STEP)
            {
                bit = 0;
                bIndx++;
                bIndx2++;
            }
        }

        return states;
    }

    /// <summary>
    /// Set states from packed.
    /// </summary>
    /// <param name="states">Packed states.</param>
    public void SetFromPackedStates(PacketStates states, bool bRaiseEvent = true)
    {
        // Если state нет или packed не содержит массива. То просто выходим.
        if (layersStates == null || states.bytes == null)
        {
            return;
        }

        // Проверяем количество слоев.
        if (TYPES_STATE * (layersStates.Count / BIT_STEP + 1) != states.bytes.Length)
        {
            return;
        }

        // Устанавливаем стейты из packet.
        bool hasChanged = false;
        int bIndx = 0;
        int bIndx2 = states.bytes.Length / TYPES_STATE;
        int bit = 0;
        for (int i = 0; i < layersStates.Count; i++)
        {
            // Visible bit.
            bool v = (states.bytes[bIndx] & (1 << bit)) != 0;
            if (layersStates[i].Visible != v)
            {
                hasChanged = true;
                // The flag is set before the per-layer setter is called. That setter therefore
                // sees no difference, raises no StatesChanged, and only pushes the value to the
                // scene. The event fires once at the end of the method instead.
                layersStates[i].Visible = v;
                SetVisibility(i, v, false);
            }

            // Opaque bit.
            bool o = (states.bytes[bIndx2] & (1 << bit)) != 0;
            if (layersStates[i].Opaque != o)
            {
                hasChanged = true;
                layersStates[i].Opaque = o;
                SetOpaque(i, o, false);
            }

            bit++;
            if (bit == BIT_STEP)
            {
                bit = 0;
                bIndx++;
                bIndx2++;
            }
        }

        if (hasChanged)
        {
            if (bRaiseEvent && StatesChanged != null)
            {
                StatesChanged(GetToPackedStates());
            }
        }
    }

    /// <summary>
    /// Update layers list from SceneBuilder2.
    /// </summary>
    private void UpdateLayersList2()
    {
        // Clear states.
        layersStates.Clear();
        cateforyId2LayerIndexCache.Clear();
        // This forces VisibilityGroup to be rebuilt after the table has been replaced.
        statesAreDirty = true;

        // Generate layer states.
        string[] layers = _layerslist;
        // When the scene has semantic types, they replace the default list, so layer indices
        // follow the order of that array.
        if (SceneBuilder2.Instance.ExistSemanticTypes())
        {
            layers = SceneBuilder2.Instance.GetSemanticTypes();
        }
        for (int i = 0; i < layers.Length; ++i)
        {
            var state = new LayerState(i, layers[i]);
            layersStates.Add(state);
            // Titles are the cache keys, so a duplicate semantic type title makes Add throw part
            // way through building the table.
            cateforyId2LayerIndexCache.Add(state.Title, i);
        }

        // This values update after build scene.
        bool[] mask = SceneBuilder2.Instance.GetLayersList(layersStates.Count);
        for (int i = 0; i < layersStates.Count; ++i)
        {
            layersStates[i].Visible = true;
            layersStates[i].Opaque = true;
            // The mask is indexed by the same layer index, so it must hold at least
            // layersStates.Count entries. A layer missing from the mask becomes passive, and the
            // bulk setters skip passive layers.
            layersStates[i].Passive = !mask[i];
        }

        // Packets are built the same way for every participant, so their layout only matches when
        // all sides have the same layer count and order.
        if (aux.Singleton<NetworkControl>.Instance != null && aux.Singleton<NetworkControl>.Instance.Client != null)
        {
            // Текущее состояние таблицы
            var layerTableState = GetToPackedStates();

            // отправляем состояние
            aux.Singleton<NetworkControl>.Instance.Client.OnSemanticsTableStatesChanged(layerTableState);
        }

        Debug.LogFormat("__________ LayersTable was updated __________\nloaded {0} layers", layersStates.Count);
    }

    /// <summary>
    /// Set visibility scene.
    /// </summary>
    /// <param name="visibility">Value.</param>
    private void SetVisibility2(bool visibility)
    {
        // Index -1 addresses the whole scene rather than a single layer.
        SceneBuilder2.Instance.ShowLayer(-1, visibility);
    }

    /// <summary>
    /// Set visibility layer index.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <param name="visibility">Value.</param>
    private void SetVisibility2(int indx, bool visibility)
    {
        SceneBuilder2.Instance.ShowLayer(indx, visibility);
    }

    /// <summary>
    /// Set transparency scene.
    /// </summary>
    /// <param name="visibility">Value.</param>
    private void SetTransparency2(bool visibility)
    {
        SceneBuilder2.Instance.TransparencyLayer(-1, visibility);
    }

    /// <summary>
    /// Set transparency layer index.
    /// </summary>
    /// <param name="indx">Layer index.</param>
    /// <param name="visibility">Value.</param>
    private void SetTransparency2(int indx, bool visibility)
    {
        SceneBuilder2.Instance.TransparencyLayer(indx, visibility);
    }
}
