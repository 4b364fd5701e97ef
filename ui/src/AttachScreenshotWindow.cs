/*
 * Declares an empty MonoBehaviour component with no members of its own.
 */
using UI.iGUITools;
using UnityEngine;
using aux;
using ui.screens;

public class AttachScreenshotWindow : MonoBehaviour
{
}
