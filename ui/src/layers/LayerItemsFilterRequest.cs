namespace layers
{
	/// <summary>
	/// Text search over the objects of a layer: an object matches when the text is in its title or
	/// its number, whatever the case.
	/// </summary>
	public sealed class LayerItemsFilterRequest : SearchRequest<CategoryItemWrapper>
	{
		public LayerItemsFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId)
		{
		}

		public override bool MatchFilter(CategoryItemWrapper item)
		{
			if (!IsActive)
				return true;
			string request = StringRequest.ToLower();
			return (item.Title != null && item.Title.ToLower().Contains(request))
				|| (item.Number != null && item.Number.ToLower().Contains(request));
		}
	}
}
