/*
 * Abstract gallery screen that adds a select mode with group export and group delete. The select
 * button toggles AreElementsInSelectMode, which pushes the InSelecionMode flag to every element
 * through ElementWasAdded (also run for each newly added element) and clears the selection when
 * the mode ends. Export asks for a folder, then runs ExportGroupImpl under the ProgressScreen.
 * Delete asks for confirmation, deletes each selected item and removes it from the Controller.
 * Both end by leaving select mode, and every change in the selection count reaches
 * RefreshGroupActions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using aux;
using application.logic;
using iGUI;
using ui.common;
using vim;
using ralveto;

namespace ui.screens.gallery.mvc
{
    public abstract class ImageGalleryScreen : GalleryScreen
    {
        [SerializeField]
        protected ToggleButton selectButton;
        [SerializeField]
        protected Element exportGroupButton;
        [SerializeField]
        protected Element deleteGroupButton;

        /// <summary>
        /// Receives the number of selected items after each change of the selection count, after
        /// every mode switch, and once at Start.
        /// </summary>
        protected abstract void RefreshGroupActions(int count);

        private bool _areElementsInSelectMode;

        #region MonoBehaviour Voodoo

        protected ImageGalleryScreen() : base()
        {
        }


        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();

            Controller.SelectedItems.OnCountWasChanged += RefreshGroupActions;
            Controller.OnElementWasAdded += ElementWasAdded;

            selectButton.CurrentState = this.AreElementsInSelectMode ? 1 : 0;
            selectButton.clickCallback += delegate
            {
                AreElementsInSelectMode = !AreElementsInSelectMode;
            };

            exportGroupButton.clickCallback += ExportGroup;
            deleteGroupButton.clickCallback += DeleteGroup;

            // Runs once so the group buttons match whatever selection already exists before any
            // count change fires.
            this.RefreshGroupActions(Controller.SelectedItems.Count);
        }

        #endregion

        /// <summary>
        /// Also used to reapply the mode to every existing element; leaving select mode strips the
        /// InSelecionMode and Selected flags.
        /// </summary>
        private void ElementWasAdded(GalleryElementModel model)
        {
            if (AreElementsInSelectMode)
                model.VisualState |= GalleryElementModel.VisualStateEnum.InSelecionMode;
            else
            {
                model.VisualState &= ~GalleryElementModel.VisualStateEnum.InSelecionMode;
                model.VisualState &= ~GalleryElementModel.VisualStateEnum.Selected;
            }
        }

        /// <summary>
        /// Setting the same value does nothing. Entering select mode flags every element and makes
        /// the toolbar passive. Leaving it also strips Selected from each element and empties
        /// Controller.SelectedItems, so the group actions are then refreshed with a count of zero.
        /// </summary>
        protected bool AreElementsInSelectMode
        {
            get { return _areElementsInSelectMode; }
            set
            {
                if (_areElementsInSelectMode == value) return;

                _areElementsInSelectMode = value;
                Controller.ForEach(ElementWasAdded); // apply mode
                ToolbarPassivity = _areElementsInSelectMode;
                selectButton.CurrentState = _areElementsInSelectMode ? 1 : 0;

                // reflect Cancel
                if (!_areElementsInSelectMode)
                    Controller.SelectedItems.Clear();

                this.RefreshGroupActions(Controller.SelectedItems.Count);
            }
        }

        /// <summary>
        /// Once the screen has expanded rather than minimized, the focused item is scrolled to the
        /// center.
        /// </summary>
        protected override void OnAnimationFinished(bool minimized)
        {
            base.OnAnimationFinished(minimized);
            if (!minimized)
            {
                Controller.CenterTheFocusedItem();
            }
        }

        protected virtual void ResetScreen()
        {
            Controller.Clear();
            ClearSearch();
        }

        public override bool Minimized
        {
            get
            {
                return base.Minimized;
            }
            set
            {
                if (base.Minimized == value) return;

                base.Minimized = value;
                // Maximizing the screen always ends select mode, which drops any selection.
                if(!value) // maximized
                    AreElementsInSelectMode = false;
            }
        }

        #region Blocks

        /// <summary>
        /// Set by ErrornHandler on Cancel and checked before each element, so a cancel stops the
        /// export at the next element boundary. It is reset at the start of each run.
        /// </summary>
        private bool breakExport = false;

        /// <summary>
        /// Progress generator run by ProgressScreen. With n selected items, item i spans i/n to
        /// (i+1)/n, and the item's own progress is scaled into that span: for n = 4 and i = 1, an
        /// item reporting 0.5 yields 0.25 + 0.5 × 0.25 = 0.375. Ids no longer found in the
        /// Controller are skipped.
        /// </summary>
        private IEnumerable<float> ExportGroupImpl(string path)
        {
            this.breakExport = false;
            yield return 0.0f;
            int numberOfExportedElements = 0;
            {
                // The ids are copied to an array first because UnSelectItem below changes
                // SelectedItems while the loop runs.
                string[] elements2Export = System.Linq.Enumerable.ToArray(Controller.SelectedItems);
                {
                    float elementProgress = 1.0f / elements2Export.Length;
                    for (int i = 0; i < elements2Export.Length; i++)
                    {
                        if (this.breakExport)
                            yield break;

                        ProgressScreen.Information = string.Format("{0} of {1}", i + 1, elements2Export.Length);
                        float baseProgress = System.Convert.ToSingle(i) / elements2Export.Length;
                        yield return baseProgress;

                        {
                            string id = elements2Export[i];
                            {
                                ImageElementModel element = Controller.Find(id) as ImageElementModel;

                                if (null == element)
                                    continue;

                                ProgressScreen.OperationName = string.Format(aux.UserText.Exporting, element.Title);

                                {
                                    // Each file is named after the element's title inside the
                                    // chosen folder, with colons replaced by dots.
                                    string fullPath = string.Format("{0}", Path.Combine(path, element.Title.Replace(':', '.')));

                                    {
                                        IEnumerable<float> elementExportingProcess = element.Export(fullPath);
                                        foreach (float percent in elementExportingProcess)
                                        {
                                            yield return baseProgress + percent * elementProgress;
                                        }
                                    }

                                }

                                // Each exported element is unselected at once, so after a cancel
                                // only the unexported ones stay selected.
                                Controller.UnSelectItem(element);
                            }
                        }
                        ++numberOfExportedElements;
                    }                    
                }
                
            }
            // Reached only when the loop runs to the end. A cancel leaves through yield break and
            // keeps select mode on.
            yield return 1.0f;

            AreElementsInSelectMode = false;
        }

        /// <summary>
        /// Passed to ProgressScreen.Run as the finish callback; it calls RevertState on the
        /// FeaturesController.
        /// </summary>
        private void ExportFinishedHandler()
        {
            Singleton<FeaturesController>.Instance.RevertState();
        }

        /// <summary>
        /// On Cancel, stops the loop through breakExport and also stops the VideoTrackExporter.
        /// Other decisions change nothing. Always returns false.
        /// </summary>
        private bool ErrornHandler(MessageBoxWindow.UserDecisionEnum result)
        {
            switch (result)
            {
                case MessageBoxWindow.UserDecisionEnum.Cancel:
                    this.breakExport = true;
                    Singleton<VideoTrackExporter>.Instance.StopExport();
                    break;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Does nothing with an empty selection. Otherwise the export starts only after the user
        /// confirms a folder in the native dialog.
        /// </summary>
        private void ExportGroup()
        {
            int count = Controller.SelectedItems.Count;
            if (0 >= count) return;

            Action<bool,string> folderSelected = delegate(bool ok, string path)
            {
                if (!ok) return;

                IEnumerable<float> exportProcessor = ExportGroupImpl(path);

                {
                    ProgressScreen.Run(exportProcessor, ErrornHandler, ExportFinishedHandler, true);
                }                
            };
            
            NativeDialogs.OpenSelectFolderDialog(string.Empty, folderSelected);
        }

        /// <summary>
        /// The confirmation text shows the count at the time of asking. The handler reads the
        /// selection again, because it can change while the dialog is open.
        /// </summary>
        public virtual void DeleteGroup()
        {
            // CAUTION: dont't select elements by its index because they can be deleted on the fly
            int count = Controller.SelectedItems.Count;
            if (0 >= count) return;

            Action<bool> reallyDeleteHandler = delegate(bool ok)
            {
                if (!ok) return;

                count = Controller.SelectedItems.Count;
                // finalResult starts true whenever at least one item is selected, so the final
                // Refresh runs after the removals even if every callback reports false.
                bool finalResult = 0 < count;
                List<GalleryElementModel> realDeletedItems = new List<GalleryElementModel>(count);
                foreach (string id in Controller.SelectedItems)
                {
                    ImageElementModel item = Controller.Find(id) as ImageElementModel;

                    if (null == item)
                        continue;

                    bool deleteResult = item.Delete();
                    // Failed deletions are reported with the item's title and left out of
                    // realDeletedItems, so they are not removed from the Controller.
                    if (!deleteResult)
                    {
                        Trace.Error(string.Format(aux.UserText.CantDeleteItem, item.Title));
                    }
                    else
                    {
                        realDeletedItems.Add(item);
                    }
                }

                // count is reused as a countdown of RemoveElement callbacks. With 3 deleted items
                // it goes 3, 2, 1, 0, and only the third callback refreshes the Controller and
                // leaves select mode.
                Action<bool> actionResult = delegate(bool state)
                {
                    // The countdown starts at the number of items actually deleted.
                    --count;
                    finalResult |= state;
                    if (0 != count)
                        return;

                    if (finalResult)
                        Controller.Refresh(false);

                    this.AreElementsInSelectMode = false; // revert
                };
                count = realDeletedItems.Count;
                // With nothing deleted no callback will come, so select mode is left here
                // directly.
                if (0 == count)
                    this.AreElementsInSelectMode = false; // revert
                foreach (GalleryElementModel item in realDeletedItems)
                {
                    Controller.RemoveElement(item, false, actionResult);
                }
            };

            string format = UserText.reallyDeleteGroup;
            string question = string.Format(format, count);
            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(question, reallyDeleteHandler);
        }

        #endregion
    }
}
