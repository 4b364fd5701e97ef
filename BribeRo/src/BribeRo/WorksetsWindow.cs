/*
 * Shows a WPF dialog for choosing which worksets to export. Each vim.ExportWorkset is wrapped in a
 * UIWorkset row. A row's IsExport starts from the uuids saved in night_worksets, or from whether
 * the workset is open when none are saved. The rows feed a ListCollectionView that filters by name
 * text and sorts by name. Changing IsExport on one selected row copies the value to the other
 * selected rows. OK writes the ticked uuids back into the ExportParams passed in, while Cancel or
 * closing only drops the reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using LocResources;

namespace BribeRo {
    public partial class WorksetsWindow : Window {
        /// <summary>
        /// Reentrancy guard: while true, isExportChanged returns at once, so the IsExport writes it
        /// makes on other rows (which call back into it) do not spread again.
        /// </summary>
        private bool isExportChangedProcessed = false;
        private void isExportChanged(UIWorkset uiw) {
            if (isExportChangedProcessed)
                return;

            isExportChangedProcessed = true;

            // test for sel
            if (lstUIWorksets.SelectedItems != null && lstUIWorksets.SelectedItems.Count > 1 &&
                lstUIWorksets.SelectedItems.Contains(uiw)) {
                UIWorkset uim;
                // Reached only when more than one row is selected and the changed row is among
                // them. For example, with three rows selected, ticking one sets the other two to
                // match and raises PropertyChanged for each so their checkboxes redraw.
                foreach (var item in lstUIWorksets.SelectedItems) {
                    uim = item as UIWorkset;
                    if (uim != uiw) {
                        uim.IsExport = uiw.IsExport;
                        uim.NotifyPropertyChanged("IsExport");
                    }
                }
            }

            isExportChangedProcessed = false;
        }
        
        public class UIWorkset : INotifyPropertyChanged {
            

            private WorksetsWindow wnd;

            public string Name => workset.name;
            public string Owner => workset.owner;
            public string Opened => workset.open ? "Yes" : "No";
            private bool? isExport;
            /// <summary>
            /// The setter calls back into the window only when the value differs, and it never
            /// raises PropertyChanged itself; callers that change it in code must notify.
            /// </summary>
            public bool? IsExport {
                get => isExport;
                set {
                    if (isExport != value) {
                        isExport = value;
                        wnd.isExportChanged(this);
                    }
                }
            }

            public vim.ExportWorkset workset;

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public UIWorkset(WorksetsWindow wnd, vim.ExportWorkset workset, bool selected) {
                this.wnd = wnd;
                this.workset = workset;
                // Goes through the setter, so wnd must be assigned first. The row is not yet in
                // the list, so it cannot be among the selected items and nothing propagates.
                IsExport = selected;
            }
        };

        private ObservableCollection<UIWorkset> ui_worksets = new ObservableCollection<UIWorkset>();

        public WorksetsWindow(vim.ExportParams export_params, List<vim.ExportWorkset> worksets) {
            InitializeComponent();

            this.export_params = export_params;

            // Populate worksets
            if (export_params.night_worksets != null && export_params.night_worksets.Count > 0) {
                // Collapses duplicate uuids so each workset needs only one membership lookup.
                HashSet<string> night_worksets = new HashSet<string>();
                foreach (var item in export_params.night_worksets) {
                    if (!night_worksets.Contains(item.uuid)) {
                        night_worksets.Add(item.uuid);
                    }
                }                

                foreach (var item in worksets) {
                    ui_worksets.Add(new UIWorkset(this, item, night_worksets.Contains(item.uuid)));
                }
            } else {
                foreach (var item in worksets) {
                    ui_worksets.Add(new UIWorkset(this, item, item.open));
                }
            }

            lstUIWorksets.ItemsSource = ui_worksets;

            // Filter and CustomSort are set on the shared default view, which is the same view
            // VisibilityFilterUpdate later refreshes.
            var ws_view = System.Windows.Data.CollectionViewSource.GetDefaultView(lstUIWorksets.ItemsSource) as ListCollectionView;
            ws_view.Filter = VisibilityFilter;
            
            ws_view.CustomSort = new WorksetSorter();

            sing0.updateProperties();
        }

        private class WorksetSorter : System.Collections.IComparer {
            public int Compare(object x, object y) {
                UIWorkset cx = x as UIWorkset;
                UIWorkset cy = y as UIWorkset;

                // Culture-sensitive, case-sensitive comparison of names; a null name sorts before
                // any other.
                return String.Compare(cx.Name, cy.Name);
            }
        }

        #region IO params
        vim.ExportParams export_params;        

        private void ok_Click(object sender, RoutedEventArgs e) {

            if (export_params != null) {
                // Replaces the saved list with new objects that carry only the uuid. Rows whose
                // IsExport is false or null are left out.
                export_params.night_worksets = new List<vim.ExportWorkset>();
                foreach (var item in ui_worksets) {
                    if (item.IsExport == true)
                        export_params.night_worksets.Add(new vim.ExportWorkset() {
                            uuid = item.workset.uuid
                        });
                }

                // A non-null export_params marks the dialog as still pending. Clearing it before
                // Close means later clicks do nothing.
                export_params = null;
                Close();
            }
        }
        
        protected override void OnClosed(EventArgs e) {
            export_params = null;
            base.OnClosed(e);
        }

        private void cancel_Click(object sender, RoutedEventArgs e) {
            if (export_params != null) {
                export_params = null;
                Close();
            }
        }
        #endregion

        #region Filter

        private void VisibilityFilterUpdate() {
            if (lstUIWorksets != null && lstUIWorksets.ItemsSource != null) {
                var viewGrp = System.Windows.Data.CollectionViewSource.GetDefaultView(lstUIWorksets.ItemsSource);
                if (viewGrp != null)
                    viewGrp.Refresh();
            }
        }

        private bool VisibilityFilter(object item) {
            UIWorkset uim = item as UIWorkset;

            if (uim == null)
                return false;

            string txt = TextFilter.Text;
            if (!string.IsNullOrEmpty(txt)) {
                // A row with a null or empty name always passes; other rows need a
                // case-insensitive substring match.
                if (!string.IsNullOrEmpty(uim.Name) && uim.Name.IndexOf(txt, StringComparison.InvariantCultureIgnoreCase) < 0)
                    return false;
            }

            return true;
        }

        private void TextFilter_TextChanged(object sender, TextChangedEventArgs e) {
            VisibilityFilterUpdate();
        }

        private void TextFilter_remove_Click(object sender, RoutedEventArgs e) {
            TextFilter.Text = string.Empty;
            VisibilityFilterUpdate();
        }

        /// <summary>
        /// The filter reads no checkbox state, so this handler only re-runs it.
        /// </summary>
        private void Filter_CheckedUnchecked(object sender, RoutedEventArgs e) {
            VisibilityFilterUpdate();
        }



        #endregion

        private void as_currently_open_Click(object sender, RoutedEventArgs e) {
            // Holding the flag stops each assignment below from copying values across the
            // selection. Every row's tick is reset to its workset's open state.
            isExportChangedProcessed = true;
            foreach (var item in ui_worksets) {
                if (item.IsExport != item.workset.open) {
                    item.IsExport = item.workset.open;
                    item.NotifyPropertyChanged("IsExport");
                }
            }
            isExportChangedProcessed = false;
        }
    }
}
