/*
 * An in-memory IProjectOptimizationModel that keeps its settings in fields and applies nothing.
 * Each setter ignores an unchanged value; otherwise it stores the value, marks the model changed
 * and raises OnModelWasChanged. ApplyChanges only resets IsChanged, notifies listeners and returns
 * null. Revert only resets IsChanged and does not restore earlier values.
 */
using ralveto;

namespace project.settings
{
    public sealed class TestProjectOptimizationModel : IProjectOptimizationModel
    {
        private readonly Project project;

        private CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
        private LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;

        private bool _shouldTexturesAreOptimizedForDesctop;
        private bool _shouldTexturesAreOptimizedForIPad;
        private bool _shouldTexturesArePurged;

        public TestProjectOptimizationModel(Project project)
        {
            this.project = project;
            // Non-local projects start with default cloud compression, and local or null ones with
            // none. Last-hope optimization starts Off, which leaves the cloud compression group
            // inactive until it changes.
            _cloudCompresionType = project != null && !project.IsLocal ? CloudCompresionTypeEnum.Default : CloudCompresionTypeEnum.None;
            _lastHopeOptimization = LastHopeOptimizationEnum.Off;
        }

        // CloudCompresionType
        public CloudCompresionTypeEnum CloudCompresionType
        {
            get { return _cloudCompresionType; }
            set
            {
                if( _cloudCompresionType == value ) return;
                _cloudCompresionType = value;
                FierOnModelWasChanged();
            }
        }
        /// <summary>
        /// Active only when last-hope optimization is not Off and the project exists and is not
        /// local.
        /// </summary>
        public bool IsCloudCompresionGroupActive { get { return LastHopeOptimization != LastHopeOptimizationEnum.Off && project != null && !project.IsLocal; } }

        // ShouldTexturesAreOptimizedForDesctop
        public bool ShouldTexturesAreOptimizedForDesctop
        {
            get { return _shouldTexturesAreOptimizedForDesctop; }
            set
            {
                if( _shouldTexturesAreOptimizedForDesctop == value ) return;
                _shouldTexturesAreOptimizedForDesctop = value;
                FierOnModelWasChanged();
            }
        }

        // ShouldTexturesAreOptimizedForIPad
        public bool ShouldTexturesAreOptimizedForIPad
        {
            get { return _shouldTexturesAreOptimizedForIPad; }
            set
            {
                if( _shouldTexturesAreOptimizedForIPad == value ) return;
                _shouldTexturesAreOptimizedForIPad = value;
                FierOnModelWasChanged();
            }
        }

        // ShouldTexturesArePurged
        public bool ShouldTexturesArePurged
        {
            get { return _shouldTexturesArePurged; }
            set
            {
                if( _shouldTexturesArePurged == value ) return;
                _shouldTexturesArePurged = value;
                FierOnModelWasChanged();
            }
        }
        /// <summary>
        /// The texture options are available unless last-hope optimization is On.
        /// </summary>
        public bool IsTexturesGroupActive { get { return LastHopeOptimization != LastHopeOptimizationEnum.On; } }

        // LastHopeOptimization
        public LastHopeOptimizationEnum LastHopeOptimization
        {
            get { return _lastHopeOptimization; }
            set
            {
                if( _lastHopeOptimization == value ) return;
                _lastHopeOptimization = value;
                FierOnModelWasChanged();
            }
        }

        private void FierOnModelWasChanged()
        {
            // IsChanged is set before the event, so listeners see it when they refresh.
            IsChanged = true;
            if( OnModelWasChanged != null ) OnModelWasChanged.Invoke();
        }

        public event System.Action OnModelWasChanged;

        public bool IsChanged { get; private set; }

        public threading.ralvetoAsyncProcess ApplyChanges()
        {
            IsChanged = false;
            // Listeners are notified even though no setting changed, so a view can redraw with
            // IsChanged now false. The null return means there is no async process to run.
            if( OnModelWasChanged != null ) OnModelWasChanged.Invoke();
            return null;
        }

        public void Revert()
        {
            // Only the flag resets; the changed values remain, and no event is raised.
            IsChanged = false;
        }
    }
}
