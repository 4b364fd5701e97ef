namespace collaboration
{
	/// <summary>
	/// Text search over the collaboration users list: a user matches when the text is in the first
	/// or last name, whatever the case.
	/// </summary>
	public sealed class WatchersFilterRequest : SearchRequest<CollaborationUserElement2>
	{
		public WatchersFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId)
		{
		}

		public override bool MatchFilter(CollaborationUserElement2 item)
		{
			if (!IsActive)
				return true;
			var user = item.person;
			if (user == null)
				return false;
			string name = string.Format("{0} {1}", user.FirstName, user.LastName).ToLower();
			return name.Contains(StringRequest.ToLower());
		}
	}
}
