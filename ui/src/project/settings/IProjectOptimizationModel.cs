using System;
using ralveto;

namespace project.settings
{
    public interface IProjectOptimizationModel
    {
        /// <summary>
        /// None is -1, so a zero-initialised value reads as Low, not None.
        /// </summary>
        CloudCompresionTypeEnum CloudCompresionType { get; set; }
        bool IsCloudCompresionGroupActive { get; }
        bool ShouldTexturesAreOptimizedForDesctop { get; set; }
        bool ShouldTexturesAreOptimizedForIPad { get; set; }
        bool ShouldTexturesArePurged { get; set; }
        bool IsTexturesGroupActive { get; }
        LastHopeOptimizationEnum LastHopeOptimization { get; set; }
        bool IsChanged { get; }
        event Action OnModelWasChanged;
        /// <summary>
        /// Has the same change-tracking members as IChangeable but does not inherit it, so it
        /// cannot be passed where IChangeable is expected. It also returns ralvetoAsyncProcess rather
        /// than IAsyncProcess.
        /// </summary>
        threading.ralvetoAsyncProcess ApplyChanges();
        void Revert();
    }
}
