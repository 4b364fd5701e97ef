/// <summary>
/// Event ids ObjectsRenderer sends to the native render plugin (GL.IssuePluginEvent) after its
/// blit. Only PostRender is sent by the viewer; the value is the plugin's, as far as the tree
/// shows (the original declaration is not in it).
/// </summary>
public enum RenderEvent
{
	PostRender = 1
}
