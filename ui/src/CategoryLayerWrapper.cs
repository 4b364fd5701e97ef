/*
 * Wraps a LayersTable layer as a category list entry. Spawn builds a LayerElement from LayerPrefab
 * and sends its visibility and opacity clicks to the LayersTable singleton, which flips that
 * layer's current state. CategoryRoomLayerWrapper does the same with a RoomsLayerElement that also
 * shows an elevation, and it sorts layers from highest to lowest elevation.
 */
using UnityEngine;

using iGUI;
using static SceneBuilder2;
using aux;
using System;
using layers;

public class CategoryLayerWrapper : CategoryItem
{
    #region Properties

    public int Discipline { get; set; }

    /// <summary>
    /// Название устройства или раздела
    /// </summary>
    public string Title { get; private set; }
    
    /// <summary>
    /// Является ли обьект слоем
    /// </summary>
    public bool IsLayer { get; private set; }

    /// <summary>
    /// Родительский элемент в категории
    /// </summary>
    public CategoryItem Parent { get; private set; }

    /// <summary>
    /// Префаб для инициализации элемента
    /// </summary>
    public LayerElement LayerPrefab { get; set; }
    
    #endregion

    #region Public fields

    public System.Guid ID { get; private set; }

    public int CategoryID { get; private set; }

    public LayersTable.LayerState LayerLink { get; private set; }

    #endregion

    #region Ctor

    public CategoryLayerWrapper(LayersTable.LayerState link)
    {
        Parent = null;
        LayerLink = link;
        ID = Guid.NewGuid();
        // CategoryID copies the layer's own Id, whereas item wrappers keep -1.
        CategoryID = link.Id;
        IsLayer = true;
        Title = link.Title;
    }


    #endregion

    #region Public methods

    /// <summary>
    /// Спавн элемента
    /// </summary>
    public virtual void Spawn(Transform parent, float position)
    {
        var layerItem = LayerPrefab.Spawn(parent);
        layerItem.Initialize(LayerLink);
        layerItem.VisibilityChange += VisibilityChangeHandler;
        layerItem.OpacityChange += OpacityChangeHandler;
        layerItem.Holder.positionAndSize.y = position;
    }

	/// <summary>
	/// isSelected is not used, because layer rows have no selected state.
	/// </summary>
	public void Spawn(Transform parent, float position, bool isSelected)
	{
		Spawn (parent, position);
	}

    protected void VisibilityChangeHandler(LayerElement sender)
    {
        // The new visibility is the inverse of the model's current value; for example, a visible
        // layer is set to hidden.
        Singleton<LayersTable>.Instance.SetVisibility(sender.Id, !sender.Model.Visible, true);
        
    }

    protected void OpacityChangeHandler(LayerElement sender)
    {
        // Opacity is flipped the same way, from the model's current Opaque value.
        Singleton<LayersTable>.Instance.SetOpaque(sender.Id, !sender.Model.Opaque, true);
        
    }

    #endregion
}
/// <summary>
/// Враппер для слоя помещений
/// </summary>
public class CategoryRoomLayerWrapper : CategoryLayerWrapper, IComparable<CategoryRoomLayerWrapper>
{
    #region Properties

    /// <summary>
    /// Высота уровня
    /// </summary>
    public float Elevation
    {
        get { return elevation; }
        set
        {
            elevation = value;
            // Before Spawn there is no element, so the value is only stored here, and Spawn
            // applies it later.
            if (roomsLayerElement != null)
            {
                roomsLayerElement.SetElevation(elevation);
            }
        }
    }

    /// <summary>
    /// Префаб для инициализации элемента
    /// </summary>
    public new RoomsLayerElement LayerPrefab { get; set; }

    #endregion

    #region Private fields
    /// <summary>
    /// Высота уровня
    /// </summary>
    private float elevation;

    private RoomsLayerElement roomsLayerElement;

    #endregion

    #region Ctor

    public CategoryRoomLayerWrapper(LayersTable.LayerState link) : base(link)
    {
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Спавн элемента
    /// </summary>
    public override void Spawn(Transform parent, float position)
    {
        roomsLayerElement = LayerPrefab.Spawn(parent);
        roomsLayerElement.Initialize(LayerLink);
        roomsLayerElement.VisibilityChange += VisibilityChangeHandler;
        roomsLayerElement.OpacityChange += OpacityChangeHandler;
        roomsLayerElement.Holder.positionAndSize.y = position;
        // Applies an elevation that was set before the element existed.
        roomsLayerElement.SetElevation(Elevation);
    }

    public int CompareTo(CategoryRoomLayerWrapper comparePart)
    {
        // A null argument returns 1, which orders this wrapper after it.
        if (comparePart == null)
            return 1;
        // The result is negated so higher elevations sort first; for example, a layer at 3.0
        // compared with one at 1.5 gives -1.
        return -1 * this.Elevation.CompareTo(comparePart.Elevation);
    }
    #endregion
}
