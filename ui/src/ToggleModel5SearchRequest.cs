/// <summary>
/// Matches toggle models by name. An empty request matches all, and a model without data matches
/// none. Otherwise a case-insensitive substring test decides, e.g. "ab" matches "Cable".
/// </summary>
internal class ToggleModel5SearchRequest : SearchRequest5<ToggleModel5>
{
	public ToggleModel5SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
		: base(view, orderId)
	{
	}

	public override bool MatchFilter(ToggleModel5 item)
	{
		bool result;
		if (StringRequest == string.Empty)
		{
			result = true;
		}
		else if (item.data == null)
		{
			result = false;
		}
		else
		{
			result = item.data.nameStr.ToLower().Contains(StringRequest.ToLower());
		}
		return result;
	}
}
