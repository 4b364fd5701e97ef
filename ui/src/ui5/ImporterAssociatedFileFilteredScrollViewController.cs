/*
 * Keeps a sorted list of associated-file row models behind a filtered scroll view and passes row
 * button presses out as events carrying the source. Refresh reconciles the list with a set of
 * source descriptors: it marks every model expired, clears the mark on models whose Id matches a
 * descriptor, creates models for new descriptors, then releases and drops the models still marked.
 * It re-sorts and marks the list builder dirty only when something changed. The list builder
 * component is added on Awake or Init, whichever runs first. Row events go out only while the host
 * database is unlocked; otherwise a warning is traced and nothing is raised.
 */
using System;
using System.Collections.Generic;
using ImportAndSync;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public sealed class ImporterAssociatedFileFilteredScrollViewController : FilteredScroll<ImporterAssociatedFileController, ImporterAssociatedFileModel, ImporterAssociatedFileView>
    {
        #region Nested Types

        /// <summary>
        /// Orders rows by path, then by importer id as an integer. Paths that differ only in case
        /// count as equal and fall through to the id, so "a.ifc" with id 1 sorts before "A.ifc"
        /// with id 2. Other paths use string.CompareTo, which is a culture-sensitive comparison.
        /// </summary>
        private class ImporterAssociatedFileModelComparer : IComparer<ImporterAssociatedFileModel>
        {
            public int Compare(ImporterAssociatedFileModel left, ImporterAssociatedFileModel right)
            {
                return Compare(left.RawData, right.RawData);
            }

            public int Compare(IImporterSourceModel left, IImporterSourceModel right)
            {
                if (!left.Path.Equals(right.Path, StringComparison.OrdinalIgnoreCase))
                {
                    return left.Path.CompareTo(right.Path);
                }
                else
                {
                    var val1 = (int)left.ImporterId;
                    var val2 = (int)right.ImporterId;
                    return val1.CompareTo(val2);
                }
            }
        }

        private class ImporterAssociatedFileSearchRequest : SearchRequest5<ImporterAssociatedFileModel>
        {
            public ImporterAssociatedFileSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
            {
            }

            /// <summary>
            /// An inactive request lets every row through. When the request is active, a row with
            /// an empty FileName never matches. Otherwise the filter text is matched
            /// case-insensitively as a substring, first against FileName and then against the
            /// importer name. FileName is the full path, so a directory name also matches: "proj"
            /// matches "C:/proj/house.ifc".
            /// </summary>
            public override bool MatchFilter(ImporterAssociatedFileModel item)
            {
                if (!IsActive)
                {
                    return true;
                }

                if (string.IsNullOrEmpty(item.FileName))
                {
                    return false;
                }

                string filterValue = StringRequest.ToLowerInvariant();
                if (item.FileName.ToLowerInvariant().Contains(filterValue))
                {
                    return true;
                }

                string maintextLowerCase2 = !string.IsNullOrEmpty(item.ImporterName) ? item.ImporterName.ToLowerInvariant() : string.Empty;
                return maintextLowerCase2.Contains(filterValue);
            }
        }
        #endregion

        #region Instance Fields
        [SerializeField]
        private ScrollRect              scrollView;
        [SerializeField]
        private ImporterAssociatedFileView itemPrefab;

        /// <summary>
        /// Static and stateless, so one instance serves every controller and every sort.
        /// </summary>
        private static ImporterAssociatedFileModelComparer comparer = new ImporterAssociatedFileModelComparer();
        #endregion

        #region Events
        public event Action<IImporterSourceModel> OnChangeImporterSettings;
        public event Action<IImporterSourceModel> OnRemoveAssociation;
        #endregion

        #region Event Invokators
        /// <summary>
        /// Reached through the lambda that Refresh attaches to each new model, so data is the
        /// RawData of the row whose button was pressed.
        /// </summary>
        private void FierOnChangeImporterSettings(IImporterSourceModel data)
        {
            if (DorviLin.ViewerMaster.instance.IsLockHostDB)
            {
                aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
                return;
            }

            if(OnChangeImporterSettings != null)
            {
                OnChangeImporterSettings(data);
            }
        }

        private void FierOnRemoveAssociation(IImporterSourceModel data)
        {
            if (DorviLin.ViewerMaster.instance.IsLockHostDB)
            {
                aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
                return;
            }

            if (OnRemoveAssociation != null)
            {
                OnRemoveAssociation(data);
            }
        }
        #endregion

        #region Unity Lifecycle
        private void Awake()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Awake and Init both call this method, so the guard stops a second
            // ImporterAssociatedFileController component from being added.
            if (listBuilder != null) return;

            listBuilder= gameObject.AddComponent<ImporterAssociatedFileController>();
            listBuilder.Init(scrollView, itemPrefab);
        }
        #endregion

        #region Instance Methods
        /// <summary>
        /// Components come first because the list builder must exist. The search request is then
        /// connected to filterInput before base.Init runs.
        /// </summary>
        public override void Init()
        {
            InitializeComponents();
            ConnectRequest(new ImporterAssociatedFileSearchRequest(filterInput));
            base.Init();
        }

        /// <summary>
        /// Finds the row whose FileName equals modelId with exact, case-sensitive ordinal equality.
        /// It returns false if no row matches or if the list removal fails. On success it releases
        /// the model and marks the list builder dirty.
        /// </summary>
        public bool Remove(string modelId)
        {
            var item = items.Find(e => e.FileName == modelId);
            if (item == null)
                return false;

            Debug.Log("Remove associated model: " + modelId);

            if(! items.Remove(item))
            {
                Debug.LogError("Can't remove model: " + item.FileName + " from associated files...");
                return false;
            }
            item.Release();
            items.Sort(comparer);

            listBuilder.SetDirty();
            return true;
        }

        public void Refresh(IList<IImporterSourceModel> sources)
        {
            // Mark-and-sweep: every model starts out expired, and any model that no descriptor
            // below claims is released in the sweep loop.
            items.ForEach(item => item.Expired = true);

            var isOrderSetupRequire = false;
            foreach (var descriptor in sources)
            {
                // Ids are compared case-insensitively. A duplicate descriptor finds the model that
                // was added for the first occurrence, clears its mark and skips ahead, so no
                // second row is created.
                var index = items.FindIndex(item => item.Id.Equals(descriptor.Id, StringComparison.OrdinalIgnoreCase));
                if(index >= 0)
                {
                    items[index].Expired = false;

                    continue;
                }

                var model = new ImporterAssociatedFileModel(descriptor) { Expired = false };
                // Each lambda captures its own model and forwards that model's RawData, which lets
                // the outer events tell rows apart.
                model.OnChangeImporterSettings += () => FierOnChangeImporterSettings(model.RawData);
                model.OnRemoveAssociation      += () => FierOnRemoveAssociation(model.RawData);

                items.Add(model);
                isOrderSetupRequire = true;
            }

            var isDirtyLayout = false;
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (item.Expired == false)
                {
                    continue;
                }

                isDirtyLayout = true;
                item.Release();
                items.RemoveAt(i);
            }

            // Only additions trigger a sort. Removing entries from an already sorted list keeps
            // the remaining entries in order.
            if (isOrderSetupRequire)
            {
                items.Sort(comparer);
            }

            // The list builder is redrawn only when rows were added or removed. A refresh that
            // changes nothing leaves the layout untouched.
            if (isDirtyLayout || isOrderSetupRequire)
            {
                listBuilder.SetDirty();
            }
        }
        #endregion
    }
}
