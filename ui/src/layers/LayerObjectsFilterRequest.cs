namespace layers
{
	/// <summary>
	/// Text search over the items of a layers window (layers or rooms): an item matches when its
	/// title contains the text, whatever the case.
	/// </summary>
	public sealed class LayerObjectsFilterRequest : SearchRequest<CategoryItem>
	{
		public LayerObjectsFilterRequest(SimpleFilterViewImpl view, LayersTable.LayersType type)
			: base(view)
		{
		}

		public override bool MatchFilter(CategoryItem item)
		{
			if (!IsActive)
				return true;
			return item.Title != null && item.Title.ToLower().Contains(StringRequest.ToLower());
		}
	}
}
