/*
 * Gallery element model for a video track. It keeps the track's duration in milliseconds, shows it
 * through a VideoTrackElementView, opens the full-view screen when activated and exports the track
 * to a movie file. Export() asks for a path in a native save dialog and hands the lazily run
 * Export(fullPath) sequence to ProgressScreen. That sequence builds a tracking model, queues it
 * with the shared VideoTrackExporter and yields ExportingProgress. The exporter's start, progress
 * and end events update ExportingProgress until it reaches 1.
 */
namespace ui.screens.gallery.mvc
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;

    using aux;
    using vim;

    using application.logic;

    using ralveto;

    public sealed class VideoTrackElementModel : ImageBasedOnDocumentModel
    {
        /// <summary>
        /// Track length in milliseconds, copied from the track body whenever Descriptor changes.
        /// </summary>
        private int _duration = 0;

        /// <param name="data">Actually track.</param>
        public VideoTrackElementModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
            : base(data, _controller, _viewPrefab)
        {
        }

        public override IGalleryData Descriptor
        {
            get
            {
                return base.Descriptor;
            }
            set
            {
                if (Descriptor == value)
                    return;

                base.Descriptor = value;

                // Treats the document as a Project.Track. The Duration setter raises a VisualState
                // change only when the value differs, and that change refreshes the view through
                // OnDataWasChangedHandler.
                Duration = (Document as Project.Track).body.DurationMS;
            }
        }

        public int Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration == value) return;
                _duration = value;
                FierOnDataChanged(ChangesEnum.VisualState);
            }
        }

        public override void Action()
        {
            // Setting a non-empty id on the full-view screen switches the application state to
            // that screen.
            Singleton<VideoTrackFullViewScreen>.Instance.VisualizedModelId = Id;
        }

        public override void Export()
        {
            if (LoadedProject.Instance == null || Descriptor == null)
            {
                return;
            }

            // Runs when the save dialog closes; a declined dialog does nothing.
            Action<bool, string> onClose = delegate(bool approved, string fullPath)
                {
                    if (!approved) return;
                    var exporter = Export(fullPath);
                    ProgressScreen.OperationName = string.Empty;
                    ProgressScreen.Information = string.Empty;
                                    
                    Action cancelAction = () =>
                        {
                            Singleton<FeaturesController>.Instance.RevertState();
                        };

                    // Returning false keeps the message box open after the exporter is asked to
                    // stop.
                    Func<MessageBoxWindow.UserDecisionEnum, bool> OnDecision = delegate(MessageBoxWindow.UserDecisionEnum result)
                    {
                        Singleton<VideoTrackExporter>.Instance.StopExport();
                        return false; //dont close        
                    };

                    ProgressScreen.Run(exporter, OnDecision, cancelAction, true);
                };


            string ext = string.Empty;

            ext = @"MOV|*.mov|AVI|*.avi||";

            // Colons become dots in the suggested file name, so a title "Tour 10:30" is offered as
            // "Tour 10.30".
            var title = Title.Replace(':', '.');
            NativeDialogs.OpenSaveVideoDialog(onClose, title, ext, "mov");
        }

        /// <summary>
        /// Iterator body: nothing here runs until the caller starts enumerating, and each yielded
        /// value is progress in the 0..1 range.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<float> Export(string fullPath)
        {
            ExportingProgress = 0;

            var project = LoadedProject.Instance;

            if (project == null)
            {
                yield break;
            }

            var movieName = Title;
            if (string.IsNullOrEmpty(movieName))
            {
                Debug.LogWarning("Tried to export videotrack with empty Title!");

                yield return 1f;
            }


            // A path without an avi or mov suffix gets ".avi" appended, e.g. "C:/out/tour" becomes
            // "C:/out/tour.avi".
            if (!fullPath.EndsWith("avi") && !fullPath.EndsWith("mov"))
            {
                fullPath = string.Format("{0}.avi", fullPath);
            }

            ProgressScreen.OperationName = string.Format(UserText.Exporting, Title);

            {
                TrackingModel model = null;
                try
                {
                    // Frames are loaded synchronously here; any failure is logged and leaves model
                    // null.
                    model = new TrackingModelImplementation(Document as Project.Track);
                    model.SetFrames(Document as Project.Track);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                if (model == null)
                {
                    // Reports completion and stops, so the exporter is never handed a null model.
                    yield return 1f;
                    yield break;
                }

                // Handlers are attached before the movie is queued and stay attached until the
                // waiting loop below ends.
                Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += ExportStarted;
                Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += ExportFinished;
                Singleton<VideoTrackExporter>.Instance.OnExportProgressChange += ExportProgressChanged;

                Singleton<VideoTrackExporter>.Instance.AddMovie2Export(fullPath, model);
            }

            // Yields the current progress on each step until a progress report or an end event
            // sets it to 1.
            while (ExportingProgress < 1f)
            {
                yield return ExportingProgress;
            }

            // The exporter is a shared singleton, and the start and end handlers do not filter by
            // model. Detaching them keeps later exports from changing this element's progress.
            Singleton<VideoTrackExporter>.Instance.OnStartExportMovie -= ExportStarted;
            Singleton<VideoTrackExporter>.Instance.OnEndExportMovie -= ExportFinished;
            Singleton<VideoTrackExporter>.Instance.OnExportProgressChange -= ExportProgressChanged;

            yield return 1f;
        }

        private void ExportProgressChanged(TrackingModel model, float progress)
        {
            // Progress from the shared exporter is accepted only for the tracking model whose Name
            // equals this element's Title.
            if (model == null || model.Name != this.Title) return;
            ExportingProgress = progress;
        }

        private void ExportStarted()
        {
            ExportingProgress = 0f;
        }

        /// <summary>
        /// Any end-of-export event sets progress to 1, which ends the waiting loop in
        /// Export(fullPath).
        /// </summary>
        private void ExportFinished(bool hasErrors, int exportCount, int errorCount)
        {
            ExportingProgress = 1;
        }

        protected override void RequestPreview(Action<Texture> answer)
        {
            // Gallery previews always ask for the small image.
            RequestImage(true, answer);
        }

        public void RequestImage(bool small, Action<Texture> answer)
        {
            // Without a callback or a loaded project, no image is requested and the callback is
            // never called.
            if (answer == null)
                return;

            var project = LoadedProject.Instance;
            if (project == null)
                return;


            ProjectHelper.CreateImage(this.Document.Body, small, answer);
        }

        public override void Repaint(float x, float y)
        {
            base.Repaint(x, y);

            // Only a VideoTrackElementView can show a duration; other views get just the base
            // repaint.
            var vw = View as VideoTrackElementView;
            if (vw == null) return;

            vw.Refresh(Duration);
        }

        public override void OnDataWasChangedHandler(GalleryElementModel.ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);

            var vw = View as VideoTrackElementView;

            if (vw == null) return;

            if (changes.Has(GalleryElementModel.ChangesEnum.VisualState))
            {
                vw.Refresh(Duration);
            }
        }
    }
}
