/*
 * Modal panel that edits one importer source's options. Show sets Source, which moves the
 * OnModelWasChanged subscription to the new source and passes its schedule to the scheduler view,
 * and then activates the panel. Becoming visible claims the screen's ModalityPanel and refreshes
 * the panel. Hiding gives up that claim only if this panel still holds it, then applies pending
 * schedule changes. Each toggle flips one flag on the source, and the panel redraws through
 * Refresh when the source raises OnModelWasChanged.
 */
using ImportAndSync;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class ImporterSettingsPanel : MonoBehaviour
    {
        #region Serialized Fields
        [SerializeField]
        private Text                titleView;
        [SerializeField]
        private Button              closeView;
        [SerializeField]
        private CanvasGroup         panelBlocker;
        [SerializeField]
        private ButtonToggle5       useRenderAppearenceElement;
        [SerializeField]
        private CanvasGroup         useRenderAppearenceElementBlocker;
        [SerializeField]
        private ButtonToggle5       importSheetsElement;
        [SerializeField]
        private CanvasGroup         importSheetsElementBlocker;
        [SerializeField]
        private ButtonToggle5       importViewPointsElement;
        [SerializeField]
        private CanvasGroup         importViewPointsElementBlocker;
        [SerializeField]
        private ButtonToggle5       import3dModelElement;
        [SerializeField]
        private CanvasGroup         import3dModelElementBlocker;
        [SerializeField]
        private RadioGroup5         activitySchedulerController;
        [SerializeField]
        private SchedulerViewController schedulerViewController;
        [SerializeField]
        private Button              updateFileButton;
        #endregion

        #region Instance Fields
        private RectTransform       holder;
        private IImporterSourceModel _source;
        #endregion

        #region Instance Properties
        private bool IsWindowActive
        {
            get { return panelBlocker.interactable; }
            set { panelBlocker.interactable = value; }
        }
        #endregion

        #region Unity Lifecycle 
        private void Awake()
        {
            holder = transform as RectTransform;
            closeView.onClick.AddListener(Close);
            // These lambdas read Source when they are invoked, not in Awake, so they always act on
            // the source shown at that moment. Selected item 0 makes the schedule active; any
            // other id makes it inactive.
            activitySchedulerController .OnSelectedItemChanged  += ()  => { Source.ScheduleModel.IsScheduleActive = activitySchedulerController.SelectedItemId == 0; };
            useRenderAppearenceElement  .clickCallback          += ()  => Source.DoesUseRenderAppearence        = !Source.DoesUseRenderAppearence;
            importSheetsElement         .clickCallback          += ()  => Source.DoesImportSheets               = !Source.DoesImportSheets;
            importViewPointsElement     .clickCallback          += ()  => Source.DoesImportViewpoints           = !Source.DoesImportViewpoints;
            import3dModelElement        .clickCallback          += ()  => Source.DoesImport3dModel              = !Source.DoesImport3dModel;
            updateFileButton.onClick.AddListener(UpdateFileHandler);
        }

        /// <summary>
        /// The scheduler view is initialised before the first Refresh, because Refresh also
        /// refreshes the scheduler view.
        /// </summary>
        private void Start()
        {
            schedulerViewController.Init();
            Refresh();
        }
        #endregion

        #region Instance methods
        /// <summary>
        /// Only FBX and IFC sources start a re-import, which matches the button visibility set in
        /// Refresh. The import uses SourceFilePath rather than Path.
        /// </summary>
        private void UpdateFileHandler()
        {
            if (Source != null)
            {
                if (Source.ImporterId == ImporterIdEnum.FBX || Source.ImporterId == ImporterIdEnum.IFC)
                {
                    DorviLin.ViewerMaster.instance.ActivateImport(Source.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Yields progress 0.00 to 0.99 in 100 steps; at step 50, which yields 0.5, it sets the
        /// progress screen text. The panel is blocked and the background-task flag is set at the
        /// start. Both are restored only if the sequence is enumerated to its end.
        /// </summary>
        private IEnumerable<float> UpdateFileImpl()
        {
            IsWindowActive = false;
            aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = true;

            uint maxIndex = 100;
            for (uint i = 0; i < maxIndex; i++)
            {
                if (i == 50)
                {
                    ui.screens.ProgressScreen.Information = aux.UserText.UpdateYourProjet;
                }

                yield return i / (float)maxIndex;
            }

            IsWindowActive = true;
            aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = false;
        }
        #endregion

        #region Instance Properties
        private IImporterSourceModel Source
        {
            get { return _source; }
            set
            {
                // Assigning the same source again returns early, which avoids a double
                // subscription that would make Refresh run twice per change.
                if (_source == value)
                {
                    return;
                }

                if (_source != null)
                {
                    _source.OnModelWasChanged -= Refresh;
                }

                _source = value;

                if (_source != null)
                {
                    _source.OnModelWasChanged += Refresh;
                }

                // The scheduler view gets null when there is no source.
                schedulerViewController.Model = _source == null ? null : _source.ScheduleModel;
            }
        }
        #endregion

        #region Public methods
        public void Show(IImporterSourceModel file)
        {
            Source = file;
            IsVisble = true;
        }

        public void Close()
        {
            IsVisble = false;
        }
        #endregion

        #region private methods
        /// <summary>
        /// The getter reports isActiveAndEnabled, while the setter compares activeSelf. If a parent
        /// is inactive, activating this object still reads as hidden, so the hide branch runs.
        /// </summary>
        public bool IsVisble
        {
            get { return isActiveAndEnabled; }
            private set
            {
                if (gameObject.activeSelf == value)
                {
                    return;
                }

                gameObject.SetActive(value);
                if(IsVisble)
                {
                    aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = holder;
                    Refresh();
                }                
                else 
                {
                    // The claim is cleared only if this panel still holds it, so another panel's
                    // claim is not wiped.
                    if(aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel == holder)
                    {
                        aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = null;
                    }

                    // Closing the panel commits pending schedule edits.
                    if (Source != null && Source.ScheduleModel != null)
                    {
                        Source.ScheduleModel.ApplyChanges();
                    }
                }
            }
        }

        private void Refresh()
        {
            // The title shows only the file name, so "C:/p/house.ifc" displays as "house.ifc".
            titleView.text                  = Source == null ? string.Empty : Path.GetFileName(Source.Path);

            // Each option is enabled only when the source and that option are both editable. A
            // disabled option is shown unchecked whatever its stored flag says.
            var editableFor3dModel          = Source != null && Source.IsEditable && Source.IsImport3dModelEditable;
            var isImport3dModelActive       = editableFor3dModel && Source.DoesImport3dModel;
            import3dModelElementBlocker.interactable = editableFor3dModel;
            import3dModelElement.SetState(isImport3dModelActive);

            // Render appearance also needs the 3D model option to be checked. For example, with
            // DoesImport3dModel false this option is blocked and shown unchecked, even when it is
            // itself editable and set.
            var useRenderAppearenceActive   = Source != null && Source.IsEditable && isImport3dModelActive != false && Source.IsRenderAppearenceEditable;
            var isUseRenderAppearenceActive = useRenderAppearenceActive && Source.DoesUseRenderAppearence;
            useRenderAppearenceElementBlocker.interactable = useRenderAppearenceActive;
            useRenderAppearenceElement.SetState(isUseRenderAppearenceActive);

            var editableForSheet            = Source != null && Source.IsEditable && Source.IsImportSheetsEditable;
            var importSheetsActive          = editableForSheet && Source.DoesImportSheets;
            importSheetsElementBlocker.interactable = editableForSheet;
            importSheetsElement.SetState(importSheetsActive);

            var editableForViewpoint        = Source != null && Source.IsEditable && Source.IsImportViewpointsEditable;
            var importViewPointsActive      = editableForViewpoint && Source.DoesImportViewpoints;
            importViewPointsElementBlocker.interactable = editableForViewpoint;
            importViewPointsElement.SetState(importViewPointsActive);

            schedulerViewController.Refresh();

            // The update button is hidden for every importer except FBX and IFC.
            var isUpdateFileActive = Source != null && (Source.ImporterId == ImporterIdEnum.FBX || Source.ImporterId == ImporterIdEnum.IFC);
            updateFileButton.gameObject.SetActive(isUpdateFileActive);
        }
        #endregion
    }
}
