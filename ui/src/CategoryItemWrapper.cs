/*
 * Wraps one scene collider as an entry in a category list. It reads the name, number and room
 * status from the collider definition. On Spawn it builds an ItemElement from ItemPrefab, fills
 * it, and passes the element's select and teleport events on to OnSelect and OnTeleport.
 * ItemPrefab must be set before Spawn is called.
 */
using System;
using UnityEngine;
using iGUI;
using MASH.UI;
using aux;
using static SceneBuilder2;
using vim;


public class CategoryItemWrapper : CategoryItem
{
    #region Properties

    public int Discipline { get; private set; }
    /// <summary>
    /// Название устройства или раздела
    /// </summary>
    public string Title
    {
        get
        {
            // A null name is replaced by an empty string on the shared definition itself, so
            // callers never get null.
            if (ObjectLink.GetColliderDef().name == null)
            {
                ObjectLink.GetColliderDef().name = string.Empty;
            }
            return ObjectLink.GetColliderDef().name;
        }
    }

    /// <summary>
    /// Номер устройства
    /// </summary>
    public string Number
    {
        get
        {
            // The number is looked up lazily, and an empty result counts as not cached, so it is
            // looked up again on the next read.
            if (string.IsNullOrEmpty(number))
            {
                number = ObjectDescriptionHelper.GetDescriptionKeyValue(ObjectLink, "number");
            }

            return number;
        }
    }

    /// <summary>
    /// Помещаем ли мы коллайдер под помещение
    /// </summary>
    private bool IsRoom
    {
        get
        {
            // family_name is normalised the same way; only the exact value "Rooms" marks the item
            // as a room.
            if (ObjectLink.GetColliderDef().family_name == null)
            {
                ObjectLink.GetColliderDef().family_name = string.Empty;
            }
            return ObjectLink.GetColliderDef().family_name == "Rooms";
        }
    }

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
    public ItemElement ItemPrefab { get; set; }
    
    #endregion

    #region private fields

    private ItemElement item;
    private string number;
    

    #endregion

    #region Public fields

    public System.Guid ID { get; private set; }

    public int CategoryID { get; private set; }

    /// <summary>
    /// Default no-op handlers let Spawn attach them without a null check.
    /// </summary>
    public Action<ItemElement> OnSelect = (a) => { };
    public Action<ItemElement> OnTeleport = (a) => { };

    #endregion

    #region Ctor

    public CategoryItemWrapper(ObjectColliderMem link, CategoryLayerWrapper parent)
    {
        number = string.Empty;
        Parent = parent;
        var def = link.GetColliderDef();
        
        // When the definition is null, Discipline stays 0.
        if (def != null) Discipline = def.discipline;
        // The parent layer takes this item's discipline, so if several items share a parent, the
        // last one constructed sets the value.
        if (parent!=null)parent.Discipline = Discipline;
        Init(link);
    }

    /// <summary>
    /// Конструктор для созданя категории с пустым слоем
    /// </summary>
    public CategoryItemWrapper(ObjectColliderMem link)
    {
        number = string.Empty;
        Parent = null;
        Init(link);
    }

    #endregion

    #region Public methods

    public ItemElement GetItem()
    {
        return item;
    }

    /// <summary>
    /// Ссылка на расшареную модель в дереве сцены
    /// </summary>
    public ObjectColliderMem ObjectLink { get; private set; }
    
    #endregion

    #region Private methods

    /// <summary>
    /// Первичная инициалиазия
    /// </summary>
    private void Init(ObjectColliderMem link)
    {
        ObjectLink = link;
        ID = Guid.NewGuid();
        CategoryID = -1;
        IsLayer = false;
    }
    #endregion

    /// <summary>
    /// Спавн элемента
    /// </summary>
    public void Spawn(Transform parent, float position)
    {
		// Delegates to the three-argument overload with the item unselected.
		Spawn (parent, position, false);
    }

	public void Spawn(Transform parent, float position, bool isSelected)
	{
		item = ItemPrefab.Spawn(parent);
		item.Holder.positionAndSize.y = position;
		// Initialize resets the element's OnSelected and OnTeleport to no-ops, so the handlers
		// below have to be attached after it.
		item.Initialize(ObjectLink, ID, Title, IsRoom, isSelected);
		// The current value of OnSelect is added, so assigning a new OnSelect after Spawn does not
		// reach this element.
		item.OnSelected += OnSelect;
		item.OnTeleport += OnTeleport;
	}
}
