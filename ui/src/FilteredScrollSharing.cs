/*
 * Shows the people a project is shared with, plus labels for the owner. It turns each row's
 * actions (change rights, remove, info) into the OnUserRightsChange, OnUserDelete and
 * OnUserInfoClick callbacks. Refresh merges a new user list into the existing models by e-mail and
 * sweeps out the ones no longer present. A rights change goes through the rightsPicker canvas and
 * reaches the callback only when the dialog returns OK with a non-null pick. Sorting puts users
 * who have a full name before users who don't.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using project.settings;
using aux;
using vim;

public class FilteredScrollSharing : FilteredScroll<ShareUserListBuilder , ShareUserModel , ShareUserView>
{
	[SerializeField] private ZText ownerName;
	[SerializeField] private ZText ownerEmail;
	[SerializeField] private PickRightsCanvas rightsPicker;

	public Action<TeamUser> OnUserDelete;
	public Action<TeamUser , IRightLevelDescriptor> OnUserRightsChange;
	public Action<TeamUserWrapper> OnUserInfoClick;

	public override void Init()
	{
		var request = new TeamItemSearchRequest(filterInput);
		ConnectRequest (request);

		base.Init();
	}

	public void WillDisappear()
	{
		rightsPicker.Hide ();
	}

	public void Refresh(TeamUser owner , List<TeamUserWrapper> userlist)
	{
		RefreshOwnerLabels (owner);

		// The count before merging is kept so that Sort runs only when the number of rows changed.
		int listcount = items.Count;
		// Mark and sweep: every model starts out expired, and only users still present in userlist
		// are un-marked below.
		for (int i = items.Count - 1; i >= 0; i--) 
		{
			items [i].expired = true;
		}
		for (int i = 0; i < userlist.Count; i++) 
		{
			var user = userlist [i];
			// Users are matched by e-mail, so a user whose e-mail changed is dropped and re-added
			// as a new model.
			var index = items.FindIndex (item => item.data.EMail == user.EMail);
			if (index >= 0) 
			{
				var t = items [index];
				t.expired = false;
				t.Refresh (user);
			} 
			else
			{
				var newitem = new ShareUserModel (user);
				// Each handler captures its own newitem, so every row reports the model it belongs
				// to.
				newitem.HandleChangeRights += () => {OnChangeRightsClick(newitem);};			
				newitem.HandleRemove += () => {OnRemoveClick(newitem);};			
				newitem.HandleInfo += () => {OnInfoClick(newitem);};	
				items.Add (newitem);
			}
		}

		// Walks backwards so that RemoveAt never shifts an index still to be visited.
		for (int i = items.Count-1; i >= 0; i--) 
		{
			if (items[i].expired)
			{
				items[i].Release();
				items.RemoveAt (i);
			}
		}

		// Sort runs only when the count differs, but listBuilder is marked dirty either way.
		if (listcount != items.Count)
		{
			Sort();
		}

		listBuilder.SetDirty (); 
	}

	private void RefreshOwnerLabels(TeamUser owner)
	{
		// The placeholder stays while owner is null; a non-null owner overwrites both labels, and
		// a null field shows as empty text.
		ownerName.text = "Loading...";
		ownerEmail.text = string.Empty;
		if (owner != null)
		{
			ownerName.text = owner.FullName ?? string.Empty;
			ownerEmail.text = owner.EMail ?? string.Empty;
		}
	}

	private void OnChangeRightsClick(ShareUserModel userModel)
	{
		var list = ProjectRights.RightsS;
		// current is null when the user's rights Id is not in ProjectRights.RightsS.
		var current = list.Find (r => r.Id == userModel.data.rights.Id);
		var userEmail = userModel.data.user.FullNameOrEmail ();
		rightsPicker.Show (userEmail, list, current, (res, picked) => OnRightsPicked (userModel, res, picked));
	}

	private void OnRightsPicked(ShareUserModel userModel, PickRightsCanvas.Result res, IRightLevelDescriptor rights)
	{
		if (res == PickRightsCanvas.Result.OK) 
		{
			if (rights != null)
			{
				if(OnUserRightsChange != null)
				{
					OnUserRightsChange.Invoke(userModel.data.user , rights);
				}
			}
		}
	}

	private void OnRemoveClick(ShareUserModel userModel)
	{
		if (OnUserDelete != null) 
		{
			OnUserDelete.Invoke (userModel.data.user);
		}
	}

	private void OnInfoClick(ShareUserModel userModel)
	{
		if (userModel == null || userModel.data == null) 
		{
			return;
		}

		if (OnUserInfoClick != null)
		{
			OnUserInfoClick.Invoke(userModel.data);
		}
	}

	public void Sort()
	{
		var comparer = new UsersComparer ();
		items.Sort (comparer);

		listBuilder.SetDirty ();
	}

	protected override void HandleOnFilterChanged()
	{
		// Once the filter is cleared, the full list is re-sorted before the base class handles the
		// change.
		if (filterInput.IsNullOrEmpty ()) 
		{
			Sort ();
		}

		base.HandleOnFilterChanged ();
	}

	private class UsersComparer : IComparer<ShareUserModel>
	{
		public UsersComparer(){}
		public int Compare(ShareUserModel left, ShareUserModel right)
		{
			return Compare (left.data.user, right.data.user);
		}

		public int Compare(TeamUser left, TeamUser right)
		{
			var fullNameEmptyLeft = left.IsFullNameEmpty ();
			var fullNameEmptyRight = right.IsFullNameEmpty ();
			// A user with a full name sorts before one without; for example, a named user compared
			// with an e-mail-only user gives -1.
			if (!fullNameEmptyLeft) 
			{
				if (fullNameEmptyRight) 
				{
					return -1;
				}
			}

			if (fullNameEmptyLeft && !fullNameEmptyRight) 
			{
				return 1;
			}

			if (!fullNameEmptyLeft && !fullNameEmptyLeft) 
			{
				return string.Compare (left.FullName, right.FullName);
			}
			else 
			{
				return string.Compare (left.EMail, right.EMail);
			}
		}
	}

	private class TeamItemSearchRequest : SearchRequest5<ShareUserModel>
	{
		public TeamItemSearchRequest(SimpleFilterViewImpl5 view , int orderId = 0): base(view , orderId) {}
		public override bool MatchFilter(ShareUserModel item)
		{
			// An empty query matches every row; otherwise the full name, e-mail or rights name
			// must contain the query, ignoring case.
			if (StringRequest == string.Empty) 
			{
				return true;
			}

			if (item.data == null) 
			{
				return false;
			}

			var lower = StringRequest.ToLower();
			return item.data.FullName.ToLower().Contains(lower) || 
			item.data.EMail.ToLower().Contains(lower) ||
			item.data.rights.Name.ToLower().Contains(lower);
		}
	}
}
