// Stand-in for engine assets that the viewer's scripts only import (Vectrosity, TouchScript, JsonFx.Json, SimpleJSON, TinyJSON,
// LIB_IGUI, vrsdk, MASH.UI): the namespaces exist, nothing in them is called.
namespace Vectrosity
{
	internal static class NamespaceMarker
	{
	}
}

namespace TouchScript.Gestures
{
	internal static class NamespaceMarker
	{
	}
}

namespace JsonFx.Json
{
	internal static class NamespaceMarker
	{
	}
}

namespace SimpleJSON
{
	internal static class NamespaceMarker
	{
	}
}

namespace TinyJSON
{
	internal static class NamespaceMarker
	{
	}
}

namespace LIB_IGUI
{
	internal static class NamespaceMarker
	{
	}
}

namespace vrsdk
{
	internal static class NamespaceMarker
	{
	}
}

namespace MASH.UI
{
	internal static class NamespaceMarker
	{
	}
}
