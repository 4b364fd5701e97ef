/*
 * Runs the save-as or export-to-exe operation for the loaded project as a stepwise routine that
 * yields progress fractions. For a non-local project whose params version compares at or above
 * v4.00, it cancels the background preview update. It then waits for RevisionControl to download
 * all project content and reports that progress scaled by 0.4. A failed download ends the routine
 * early, and an error is shown unless the result is SuperExceededSpace.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using aux;
using amazon.lib;

namespace async
{
    using DorviLin;
    using MessageBox = MessageBoxWindow;
    using ralveto;

    public sealed class DuplicateProcess : RoutineProcess
    {
        private readonly string exePath = null;

        public DuplicateProcess(string title, string path)
        {
            exePath = path;
            // A non-empty path means export to an executable; a null or empty path means a plain
            // save-as.
            OperationName = !string.IsNullOrEmpty(exePath) ? UserText.ProjectExportToEXE : UserText.ProjectSaveAs;
            Information = string.Empty;
        }

        protected override IEnumerable<float> ProcessRoutine()
        {
            Project loadedProject = LoadedProject.Instance;
            if (loadedProject == null)
                yield break;

            // чтоб можно было сделать reset состояния из UI
            yield return 0f;

            float progressOffset = 0f;
            if (!loadedProject.IsLocal)
            {
                // Example: 0.8 is halved below to 0.4, so a download Progress of 0.5 is reported
                // as 0.2.
                float progressScale = 0.8f;
                // download project
                if (ralveto.ProjectParams.CompareVersions(loadedProject.Params.version, "v4.00") >= 0)
                {
                    // прекращаем процесс обновления превью
                    RevisionControl.Instance.Cancel_BackgroudUpdateProject();
                    progressScale /= 2f; // обновление превью

                    // начинаем скачивание содержимого проекта
                    using (RevisionControl.Instance.RequestAllContent(loadedProject))
                    {
                        while (!RevisionControl.Instance.Done)
                        {
                            UpdateProgress();
                            yield return progressScale * RevisionControl.Instance.Progress;
                        }

                        Result = RevisionControl.Instance.Result;
                        if (!Result.IsOk)
                        {
                            Debug.LogFormat("Download project files. Error: {0}", Result);
                            if (Result.res != amazon.lib.Result.SuperExceededSpace)
                                Trace.Error(UserText.cantDownloadProjectContent);
                            yield break;
                        }
                    }
                    progressOffset += progressScale;
                }
            }

            // Reached for a local project, an older version or a successful download.
            yield return 1f;
        }


        private void UpdateProgress()
        {
        }

        private void showOperationResult()
        {
        }

        protected override void Finalizer()
        {
            showOperationResult();
        }

        protected override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
        }
    }
}
