/*
 * Declares the two display modes of the application, windowed and fullscreen.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using aux;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

public enum AppMode
{
	Windowed,
	Fullscreen
}
