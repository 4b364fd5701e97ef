namespace ui.common
{
	public partial class Area
	{
		private partial class HotKeyWrapper
		{
			/// <summary>
			/// Areas drawn above others come first: a higher iGUI layer, then a deeper place in the
			/// element tree (children are drawn over their containers).
			/// </summary>
			public int Priority
			{
				get
				{
					int depth = 0;
					for (var t = holder.transform; t != null; t = t.parent)
						depth++;
					return holder.layer * 1000 + depth;
				}
			}
		}
	}
}
