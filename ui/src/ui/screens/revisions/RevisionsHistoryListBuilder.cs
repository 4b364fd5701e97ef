/*
 * Fills the revisions history panel for the current cloud project. Build fetches the revision list
 * synchronously, turns each entry into raw data and then a model through the panel, and marks the
 * highest revision as latest. It then reorders, centers the current revision and refreshes.
 * Connect ties build activity to the panel's progress indicator.
 */
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;
using aux;

namespace ui.screens.revisions {
	[RequireComponent(typeof(RevisionsHistoryPanel))]
	public sealed class RevisionsHistoryListBuilder : ui.common.ListBuilder {
		private RevisionsHistoryPanel  Controller;
		/// <summary>
		/// Reused buffer that each parse clears, so its contents are valid only until the next
		/// Build.
		/// </summary>
		private IList<RevisionModel.RawData>	rawData	= new List<RevisionModel.RawData>(10);

		public	IProjectRevisionContext		Context	{ get { return this.Controller.Context; } }

		void Awake()
		{
			this.Controller = GetComponent<RevisionsHistoryPanel>();
		}

		void Start()
		{
			this.Connect();
		}
		
		public override void	Connect()
		{
			// Shows the panel's progress indicator while a build is active and hides it otherwise.
			this.BuildActivated += (activated) => {
				if(activated)
					this.Controller.ActivateProgressIndicator();
				else
					this.Controller.DeactivateProgressIndicator();
			};
		}
		public override void	Disconnect()
		{
			//nothing to disconnect
		}
		
		public override void	Build()
		{
			// Nothing is built without a context or for a non-cloud one.
			if (Context == null || !Context.IsCloud)
				return;

			Debug.Log("It's going to revisions history building for: " + Context.Title + ", id: " + Context.Id);

			BuildStarted ();
			

			var info = new ResultInfo();
			// Blocking call; its outcome comes back in info.
			var revisions_list	= amazon.lib.RevisionControl.Prj4_GetListRevisions(Context.Id, out info);

			if (info.res != Result.OK) 
			{
				Debug.LogError ("GetListRevisions error:\n\n result: " + info.res + "\n info: " + info.info + "\n ex: " + info.ex);
				BuildStoped ();
				return;
			}

			RevisionModel	latestRevision	= null;
			var list = ParseRevisionList(revisions_list);
			for (int i=0; i < list.Count; ++i) {
				var  raw   = list[i];
				var  model = this.Controller.CreateRevisionModel(raw);
				// Entries the panel returns no model for are skipped.
				if(model == null)
					continue;
				
				// Using <= lets later entries win ties: numbers 3, 5, 5 make the second 5 latest.
				if(latestRevision == null || latestRevision.Revision <= model.Revision) {
					latestRevision = model;
				}
			}

			this.Controller.LatestRevision	= latestRevision;

			this.Controller.ReorderElements();
		
			this.Controller.CenterTheElement(Controller.CurrentRevision);
			this.Controller.Refresh ();
			BuildStoped();
		}
		public override void	CancelBuilding()
		{
			//nothing to cancel
		}

		private	IList<RevisionModel.RawData>	ParseRevisionList(List<amazon.lib.RevisionControl.Prj4_Revision> revisions_list)
		{
			rawData.Clear();
			// A null list yields the empty, just-cleared buffer.
			if (revisions_list == null)
				return this.rawData;

			foreach (var item in revisions_list) {
				this.rawData.Add (new RevisionModel.RawData{
					Revision         = item.number,
					Author 			 = item.author,
					Date 	         = item.created,
					Version			 = item.project_version,
				});
			}

			return this.rawData;
		}
	}
}
