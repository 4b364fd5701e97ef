/*
 * Spreads the container's child elements horizontally once at start, including in the editor;
 * fewer than two children are left where they are.
 */
using iGUI;
using aux;
using Object = System.Object;
using UnityEngine;
using System;
using ui.common;

[ExecuteInEditMode]
[RequireComponent(typeof(iGUIElement))]
public class ToolbarCenter : MonoBehaviour
{
    private iGUIElement container;

	void Awake()
	{
        container = GetComponent<iGUIElement>();
	}

	void Start()
    {
        Reposition();
    }

    private void Reposition()
    {
        if(container.items.Length < 2)
        {
            return;
        }
        float lSide = 3.0f;
        float width = 0;
        foreach(iGUIElement element in container.items)
        {
            width += element.positionAndSize.width;
        }
        // This is the gap between children when both ends keep a 3-unit margin. If the gap is at
        // most 3, the children are packed with it. Otherwise the free width is split into equal
        // gaps including both ends; for example, width 400 with three 100-wide items gives 25 and
        // x = 25, 150, 275.
        float spacesLeft = container.rect.width - 2 * lSide - width;

        float space = spacesLeft / (container.items.Length - 1);
        if (space <= lSide)
        {
            float prewidth = 0.0f;
            for (int i = 0; i < container.items.Length; ++i)
            {
                container.items[i].setX((int)(lSide + prewidth + space * i));
                prewidth += container.items[i].positionAndSize.width;
            }
        }
        else
        {
            space = (container.rect.width - width) / (container.items.Length + 1);
            float prewidth = 0.0f;
            for (int i = 0; i < container.items.Length; ++i)
            {
                container.items[i].setX((int) (space + prewidth + space * i));
                prewidth += container.items[i].positionAndSize.width;
            }
        }
    }
}
