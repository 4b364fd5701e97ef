/*
 * Visual settings for a project tab: watermark path, sketch mode options, background and shadows.
 * It has the change-tracking members of IChangeable without inheriting it, and its ApplyChanges
 * returns ralvetoAsyncProcess.
 */
using System;
using threading;

namespace project.settings
{
    public interface IVisualTabModel
    {
        String WatermarkFilePath { get; set; }

        bool IsSketchModeActive { get; set; }
        // ARGB
        int SketchModeColor { get; set; }
        LineWidthEnum SketchModeLineWidth { get; set; }

        bool DoesRetainBackground { get; set; }
        bool AreShadowsActive { get; set; }

        event Action OnModelWasChanged;
        bool IsChanged { get; }
        void Revert();
        threading.ralvetoAsyncProcess ApplyChanges();
    }
    
    /// <summary>
    /// Implicit values: Thick is 0 and Thing is 1.
    /// </summary>
    public enum LineWidthEnum
    { 
        Thick,
        Thing
    }
}
