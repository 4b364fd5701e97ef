/*
 * Requires an iGUIScrollViewExtented on its GameObject and adds no behavior of its own.
 */
using UnityEngine;
using ui;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIScrollViewExtented))]
public class DisableScrollOnTablet : MonoBehaviour
{

}
