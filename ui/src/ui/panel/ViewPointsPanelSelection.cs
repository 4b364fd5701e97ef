/*
 * Tracks which viewpoints are marked for deletion while the panel is in delete mode, as a set of
 * GUIDs kept in step with each model's HasBeenMarkedToDelete flag. A single click toggles one
 * mark, and pick-all marks every non-home viewpoint in selection mode that fits the type filter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using ui.screens;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        [SerializeField]
        SimpleFilterViewImpl searchView;

        /// <summary>
        /// Shared filter fed by the search box and the type toolbar; ReorderElements asks it which
        /// models to show.
        /// </summary>
        FilterImpl<ViewPointModel> search = new FilterImpl<ViewPointModel>();
        /// <summary>
        /// GUIDs of the models marked for deletion, cleared when the panel returns to common mode.
        /// </summary>
        HashSet<string> multipleSelectedElements = new HashSet<string>();

        /// <summary>
        /// Ignores the home viewpoint and models outside selection mode. Otherwise it flips the
        /// delete mark and adds or removes the GUID to match.
        /// </summary>
        void AddToMultipleSelectionGroup(ViewPointModel model)
        {
            if (model == null || model.IsHome)
            {
                return;
            }
            if (!model.VisualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode))
            {
                return;
            }
            model.VisualState = model.VisualState ^ ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            try
            {
                if (model.VisualState.Has(ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete))
                {
                    multipleSelectedElements.Add(model.GUID);
                }
                else
                {
                    multipleSelectedElements.Remove(model.GUID);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Does nothing when the type filter is None. Original keeps only original viewpoints,
        /// Evvirel keeps only non-original ones, and any other value keeps all. Marks are set
        /// rather than toggled, so running it twice changes nothing.
        /// </summary>
        void AddFilteredItemsToMultipleSelectionGroup()
        {
            if (filtersToolbar.FilterByType == ViewPointsFilter.FilterByTypeEnum.None)
            {
                return;
            }
            foreach (var viewPoint in viewPoints.Values)
            {
                if (viewPoint == null || viewPoint.IsHome)
                {
                    continue;
                }
                switch (filtersToolbar.FilterByType)
                {
                    case ViewPointsFilter.FilterByTypeEnum.Original:
                        if (!viewPoint.IsOriginal)
                        {
                            continue;
                        }
                        break;
                    case ViewPointsFilter.FilterByTypeEnum.Evvirel:
                        if (viewPoint.IsOriginal)
                        {
                            continue;
                        }
                        break;
                }
                if (!viewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode))
                {
                    continue;
                }
                try
                {
                    multipleSelectedElements.Add(viewPoint.GUID);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    viewPoint.VisualState = viewPoint.VisualState & ~ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
                    continue;
                }
                viewPoint.VisualState = viewPoint.VisualState | ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            }
        }
    }
}
