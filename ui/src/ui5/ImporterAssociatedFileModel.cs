/*
 * Wraps one importer source as a list row model. Its properties derive the row text from the
 * source: the full path is exposed as FileName, only the file name part as Title, and the importer
 * id as text. RefreshView rebinds the attached view each time it runs.
 */
using ImportAndSync;
using System;
using System.IO;

namespace ui5
{
    public sealed class ImporterAssociatedFileModel : ViewModelBase<ImporterAssociatedFileView>
    {
        #region Instance Properties
        /// <summary>
        /// Mark-and-sweep flag used by the scroll controller's Refresh; a model still true at the
        /// end of the sweep is released.
        /// </summary>
        public bool Expired{ get; set; }
        public IImporterSourceModel RawData { get; private set; }
        public string Id                    { get { return RawData.Id; } }
        public string FileName              { get { return RawData.Path; } }
        public string Title                 { get { return Path.GetFileName(RawData.Path); } }
        public string ImporterName          { get { return RawData.ImporterId.ToString(); } }
        #endregion

        #region Instance Methods
        public ImporterAssociatedFileModel(IImporterSourceModel rawData)
        {
            RawData = rawData;
        }
        #endregion

        #region Instance Events
        public event Action OnChangeImporterSettings;
        public event Action OnRemoveAssociation;
        #endregion

        #region ViewModelBase methods
        protected override void RefreshView()
        {
            if (View == null) return;

            // Clearing the view's events first stops handlers left from an earlier binding from
            // firing as well. The += calls then add the model's handlers as they are at this
            // moment, so handlers subscribed to the model later reach the view only on the next
            // RefreshView.
            View.ResetEvents();
            View.OnChangeImporterSettings += OnChangeImporterSettings;
            View.OnRemoveAssociation      += OnRemoveAssociation; 
            View.Repaint(Title, ImporterName);
            View.Repaint(RawData.IsEditable, RawData.IsRemoveable);
        }
        #endregion
    }
}
