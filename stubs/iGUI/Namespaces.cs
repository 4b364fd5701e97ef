// Stand-in for the GUI asset iGUI: namespaces of the asset that the viewer's scripts only import (iGUI.Utils, iGUI.Tables, iGUISkinExtensions, UI.iGUITools).
namespace iGUI.Utils
{
	internal static class NamespaceMarker
	{
	}
}

namespace iGUI.Tables
{
	internal static class NamespaceMarker
	{
	}
}

namespace iGUISkinExtensions
{
	internal static class NamespaceMarker
	{
	}
}

namespace UI.iGUITools
{
	internal static class NamespaceMarker
	{
	}
}
