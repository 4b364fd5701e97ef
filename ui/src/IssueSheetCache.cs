using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using aux;

using sheet3 = ralveto.Project.Sheet;

public class IssueSheetCache
{
	public class Sheet
	{
		public string UUID;
		public Vector2 pos;

		public Sheet(string UUID, Vector2 pos) {
			this.UUID = UUID;
			this.pos = pos;
		}
	}
	
	/// <summary>
	/// Per-marker cache of the sheets it lands on and its position on each; an empty list is cached
	/// too, so a miss is computed once until cleared or removed.
	/// </summary>
	Dictionary<Guid, List<Sheet>> marker2Sheets = new Dictionary<Guid, List<Sheet>>();
	
	//key (string) - sheet UUID
	Dictionary<string, List<SheetMarkers.MarkerCreateData>> sheet2Markers = new Dictionary<string, List<SheetMarkers.MarkerCreateData>>();

	public IssueSheetCache() {
		;
	}

	public void Clear() {
		marker2Sheets.Clear();
		sheet2Markers.Clear();
	}

	/// <summary>
	/// Returns an empty list without caching when no sheets are loaded or the marker's own sheet
	/// document is missing, so a later call retries.
	/// </summary>
	public List<Sheet> GetMarkerSheets(MarkerComponent markerComp)
	{
		List<ralveto.Project.Sheet> allSheets = SheetsHelper.GetSheets();
		if (allSheets == null)
			return new List<Sheet>();

		var mrk = markerComp.data;
		if (!marker2Sheets.ContainsKey(mrk.GUID))
		{
			// A marker created on a 2D sheet is matched only against that one sheet, even if it
			// also has scene data.
			if (MarkerCreatedOnSheet(mrk))
			{
				//only one sheet is considered
				//there are cases where the marker is both created on sheet and on scene size
				var sheetDoc = SheetsHelper.GetSheetDoc(mrk.sheet);
				if (sheetDoc == null)
					return new List<Sheet>();

				Vector2 pos;
				if (BelongsToThisSheet(sheetDoc, markerComp, out pos)) {
					marker2Sheets[mrk.GUID] = new List<Sheet>(new Sheet[]{ new Sheet(sheetDoc.UUID, pos) });
				}
				else
					marker2Sheets[mrk.GUID] = new List<Sheet>();
			}
			//the case with 3D creation and also with sheet. so we don't have scene position values
			else if (mrk.Camera != null)
			{
				//project main marker object
				marker2Sheets[mrk.GUID] = ProjectMarkerOnSheets(markerComp, allSheets); 
			}
			else
				marker2Sheets[mrk.GUID] = new List<Sheet>();
		}

		return marker2Sheets[mrk.GUID];
	}

	List<Sheet> ProjectMarkerOnSheets(MarkerComponent markerComp, List<sheet3> sheets)
	{
		var lst = new List<Sheet>();

		// Only logs; the projection below still runs for a sheet-created marker.
		if (MarkerCreatedOnSheet(markerComp.data))
			Debug.LogError("this method should not be used for that marker");

		//position in scene perspective
		if (!markerComp.issuePosIsSet)
			return lst;
		
		var markerposition3 = markerComp.issuePos;

		//for every sheet project it
		foreach (var sheet in sheets) {
			// Sheets without sheet data are skipped, since there is nothing to project onto.
			if (sheet.sheet == null)
				continue;

			Vector2 pos;
			bool result = SheetsHelper.TransformScenePosition2Sheet(sheet, markerposition3, out pos, null);
			if (result) {
				lst.Add(new Sheet(sheet.UUID, pos));
			}
		}
		return lst;
	}

	/// <summary>
	/// The result is cached per sheet UUID on first call, so markers passed in later calls are
	/// ignored; new markers must go through IncludeNewMarkerIntoSheetsCache.
	/// </summary>
	public List<SheetMarkers.MarkerCreateData> GetSheetMarkers(sheet3 sheetDoc, List<MarkerComponent> markers)
	{
		if (!sheet2Markers.ContainsKey(sheetDoc.UUID))
		{
			var marksOnSheet = new List<SheetMarkers.MarkerCreateData>();

			foreach (var mc in markers) {
				Vector2 pos;
				bool belongs = BelongsToThisSheet(sheetDoc, mc, out pos);
				if (!belongs)
					continue;
				marksOnSheet.Add(new SheetMarkers.MarkerCreateData{marker = mc, pos = pos});
			}
			
			sheet2Markers[sheetDoc.UUID] = marksOnSheet;
		}
		
		return sheet2Markers[sheetDoc.UUID];
	}

	bool HasPortId(vim.Marker.Sheet sheetData)
	{
		if (sheetData == null)
			return false;
		
		return !string.IsNullOrEmpty(sheetData.PortId);
	}

	public static bool MarkerCreatedOnSheet(vim.Marker data)
	{
		return data.sheet != null && data.sheet.Is3d == false;
	}

	bool BelongsToThisSheet(sheet3 sheetDoc, MarkerComponent markerComp, out Vector2 pos)
	{
		// Position stays at default whenever false is returned.
		pos = default(Vector2);

		var ssheet = sheetDoc.sheet;
		vim.Marker vimMarker = markerComp.data;

		if (MarkerCreatedOnSheet(vimMarker))
		{
			bool isUUIDExists = false;
			//for old version check in audit
			if (!isUUIDExists && !string.IsNullOrEmpty(vimMarker.sheet.UUID) && sheetDoc.UUID == vimMarker.sheet.UUID)
				isUUIDExists = true;
			//in last prod version there is only guid
			if (!isUUIDExists && !string.IsNullOrEmpty(vimMarker.sheet.Guid) && sheetDoc.UUID == vimMarker.sheet.Guid)
				isUUIDExists = true;
			if (isUUIDExists) {
				//in new version versions it depends on port id can be null or not
  				if (HasPortId(vimMarker.sheet) && ssheet != null && vimMarker.Camera != null) {
					var viewport = ssheet.viewPorts.Find(p => p.Id == vimMarker.sheet.PortId);
					if (viewport != null && SheetsHelper.TransformScenePosition2Sheet(sheetDoc, 
							vimMarker.Camera.Position.ToV3() , out pos, viewport)) {
						return true;
					}
				}
				pos = vimMarker.sheet.ViewMarker.ToV2();
				return true;
			}
		}
		else if (markerComp.issuePosIsSet && ssheet != null)
		{
			if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos, out pos, null)) {
				return true;
			}
		}

		
		return false;
	}
	
	
	/// <summary>
	/// Removing first keeps AddDocuments from skipping changed sheets as already projected, so
	/// their positions get recomputed.
	/// </summary>
	public void HandleDocumentsChanged(List<sheet3> docs) {
		RemoveDocuments(docs);
		AddDocuments(docs);
	}

	/// <summary>
	/// Issues are projected on now appears sheets.
	/// </summary>
	public void AddDocuments(List<sheet3> docs) {
		// Only markers already in the cache are updated; uncached ones get projected on their next
		// GetMarkerSheets call.
		if (!docs.Any())
			return;
		
		foreach (var newDoc in docs) {
			//we interests only in issues that was already been queried. 
			//if the issue doesn't exist in a cache then it'll be queried during project again
			foreach (var mrkGuid in marker2Sheets.Keys) {
				// Cached markers whose component no longer exists in Markers2 are left unchanged.
				var comp = Singleton<Markers2>.Instance.markers.Find(comp1 => comp1.data.GUID == mrkGuid);
				if (comp == null)
					continue;
				
				//skip if this marker already projected to the sheet
				var mrkSheets = marker2Sheets [mrkGuid];
				if (mrkSheets != null && mrkSheets.Exists(sh => sh.UUID == newDoc.UUID))
					continue;

				Vector2 pos;
				if (BelongsToThisSheet(newDoc, comp, out pos))
					if (mrkSheets != null)
						mrkSheets.Add(new Sheet(newDoc.UUID, pos));
			}
		}
	}
	
	/// <summary>
	/// Issues are projected on that don't longer exist sheets.
	/// </summary>
	public void RemoveDocuments(List<sheet3> docs) {
		if (!docs.Any())
			return;
		
		// Removed sheets are dropped from each marker's list and their per-sheet caches are
		// discarded entirely.
		foreach (var mc in marker2Sheets.Values) {
			if (mc == null)
				continue;
			mc.RemoveAll(sh => docs.Exists(removedDoc => removedDoc.UUID == sh.UUID));
		}

		foreach (var doc in docs) {
			sheet2Markers.Remove(doc.UUID);
		}
	}

	public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp) {
		foreach (var key in sheet2Markers.Keys) {
			var lst = sheet2Markers[key];
			// Duplicate check keeps a marker from appearing twice on one sheet.
			if (lst.Exists(m => m.marker.data.GUID == comp.data.GUID))
				continue;
			
			var sheetDoc = SheetsHelper.GetSheetDocByUUID(key);
			Vector2 pos;
			if (sheetDoc != null && BelongsToThisSheet(sheetDoc, comp, out pos))
				lst.Add(new SheetMarkers.MarkerCreateData{marker = comp, pos = pos});
		}
	}

	public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps) {
		foreach (var comp in comps) {
			// This may compute and cache the sheets first, which is harmless since the entry is
			// removed at the end.
			var mrkSheets = GetMarkerSheets(comp);
			foreach (var mrkSheet in mrkSheets) {
				List<SheetMarkers.MarkerCreateData> markers;
				if (sheet2Markers.TryGetValue(mrkSheet.UUID, out markers)) {
					int indx = markers.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
					if (indx >= 0)
						markers.RemoveAt(indx);
				}
			}
			marker2Sheets.Remove(comp.data.GUID);
		}
	}
}
