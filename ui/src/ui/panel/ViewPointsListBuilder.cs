using System;
using System.Linq;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project;
using UnityEngine;
using ui.common;
using aux;

namespace ui.panel{

/// <summary>
/// Guarantees that GetComponent in Awake finds the panel.
/// </summary>
[RequireComponent(typeof(ui.panel.ViewPointsPanel))]
public sealed class ViewPointsListBuilder : AsynchronousListBuilder {

	ViewPointsPanel Controller;

	//-------------------------------------------------------------

	/// <summary>
	/// Awake is called when the script instance is being loaded.
	/// This function is called only once during the lifetime of the script instance.
	/// </summary>
	void Awake () {
		Controller = GetComponent<ViewPointsPanel>();
	}
	
	/// <summary>
	/// Start is called just before any of the Update methods are called the first time.
	/// </summary>
	void Start() {
		this.Connect();
	}

	/// <summary>
	/// OnDestroy is called when the component is destroyed.
	/// </summary>
	void OnDestroy() {
		this.Disconnect();
	}

	/// <summary>
	/// Connect this instance.
	/// </summary>
	public override void Connect () {
		Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += this.Add;
		Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += this.Remove;
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += this.Change;
		Singleton<ProjectManager>.Instance.Prj4_ChangedHomeViewPoint += this.ChangeHome;
		// After a scene loads, the list is rebuilt before jumping to the home viewpoint.
		Singleton<SceneLoader>.Instance.SceneLoaded += (scene) => {
			if (this == null) return;
			Build();
			if (Controller.HomeViewPoint != null) {
	    		Controller.HomeViewPoint.FireAction(EventModifiers.None, true);
			}
		};
		BuildActivated += (activated) =>{
			if(activated)Controller.ActivateProgressIndicator(); else Controller.DeactivateProgressIndicator();
		};
	}

	/// <summary>
	/// Disconnect this instance.
	/// </summary>
	public override void Disconnect () {
		Singleton<ProjectManager>.Instance.Prj4_AddedDocuments -= this.Add;
		Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments -= this.Remove;
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments -= this.Change;
		Singleton<ProjectManager>.Instance.Prj4_ChangedHomeViewPoint -= this.ChangeHome;
	}

	/// <summary>
	/// Builds the internal.
	/// </summary>
	protected override void BuildInternal() {
		var project = LoadedProject.Instance;
		if( project == null)return;
		project.Prj4_GetViewPoints();		
	}

	/// <summary>
	/// Add the specified items.
	/// </summary>
	/// <param name="items">Items.</param>
	void Add( List<IDocument> items ) {
		// Where is lazy, so Add runs for each item only when Count() enumerates it. Count() walks
		// the whole sequence, so every item is processed; Any() would stop after the first
		// success, and enumerating twice would add twice.
		var added = items.Where(Add);
		if(added.Count() > 0) {
			Controller.ReorderElements();
			Controller.Refresh();
		}
	}

	/// <summary>
	/// Remove the specified items.
	/// </summary>
	/// <param name="items">Items.</param>
	void Remove( List<IDocument> items ) {
		// Lazy like in Add: Count() is what runs Remove on every item.
		var removed = items.Where(Remove);
		if(removed.Count() > 0) Controller.Refresh();
	}

	/// <summary>
	/// Add the specified _item.
	/// </summary>
	/// <param name="_item">Item.</param>
	bool Add( IDocument _item ) {
		var item = _item as ViewPoint;
		if(item == null)return false;
		try {
			var viewpointModel = Controller.CreateViewPoint( item, item.sViewPoint );
			if( viewpointModel == null ) return false;
			// A home viewpoint is fired here only if the scene is already loaded; otherwise the
			// SceneLoaded handler fires it after Build.
			bool b1 = ( SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsSceneLoaded);
			if(b1 && viewpointModel.IsHome ) {
	    		viewpointModel.FireAction(EventModifiers.None, true);
			}
			return true;
		} catch(Exception exc){
			Debug.LogException(exc);
			return false;
		}
	}

	/// <summary>
	/// Remove _ViewPoint
	/// </summary>
	/// <param name="_item">Item.</param>
	bool Remove( IDocument _item ) {
		var item = _item as ViewPoint;
		if(item == null)return false;
		try {
			var viewpoint = Controller.Find(item.sViewPoint.guid);
			var res = Controller.RemoveElement( viewpoint );
			// An empty path throws here, and the catch below turns that into false.
			if(res==false)Debug.LogWarning("Can't find and remove sheet from gallery: "+item.sViewPoint.guid+", Title: "+item.path[item.path.Count-1]);
			return res;
		} catch(Exception exc){
			Debug.LogException(exc);
			return false;
		}
	}
	
	/// <summary>
	/// Change the specified items.
	/// </summary>
	/// <param name="list">List.</param>
	void Change( List<DocumentChange> list ) {
		foreach(var c in list) {
			var _item = c.doc as ViewPoint;
			if(_item != null) {				
				Controller.UpdateData(_item.sViewPoint);
			}
		}
	}

	/// <summary>
	/// Change the home view point.
	/// </summary>
	/// <param name="data">Data.</param>
	void ChangeHome(ViewPoint data) {
		// A null home still updates HomeViewPointLocal instead of leaving the old value.
		string guid = data == null ? string.Empty : data.sViewPoint.guid;
		Controller.HomeViewPointLocal = Controller.Find(guid);
	}

}
}
