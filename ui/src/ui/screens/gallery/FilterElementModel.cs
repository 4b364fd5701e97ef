/*
 * Named, ordered gallery filter entry that repaints at a y position and can be released.
 */
namespace ui.screens.gallery
{
    public interface FilterElementModel
    { 
        string Name { get; }
        int Order { get; }

        void Repaint(float y);
        void Release();
    }    
}
