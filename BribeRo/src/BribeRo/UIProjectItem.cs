/*
 * Wraps a copied ProjectItem with read-only display properties for list binding: the item itself,
 * a category label, and the date the window sorts by.
 */
using System;
using amazon.lib;
using ralveto;


namespace BribeRo
{
	public class UIProjectItem : amazon.lib.RevisionControl.ProjectItem
	{
		public UIProjectItem THIS
		{
			get { return this; }
		}

		public string SType
		{
			get
			{
				// Checks in this order: an invalid cloud project is offline; otherwise archived,
				// then suspended, then shared location, then plain cloud; a non-cloud project is
				// local.
				if(IsCloud)
				{
					if(IsValidCloud)
					{
						if( CloudArchived )
							return LocResources.Resources.ProjectFilter_Archived;

						if(CloudSuspended)
							return LocResources.Resources.ProjectFilter_Suspended;

						if(Reference.IsLocalStorage)
							return LocResources.Resources.ProjectFilter_SharedLocation; // shared location
						
						return LocResources.Resources.ProjectFilter_Cloud;
					}
					else
						return LocResources.Resources.ProjectFilter_Offline;
				}
				else
					return LocResources.Resources.ProjectFilter_Local;
			}
		}


		public DateTime Modified
		{
			get
			{
				// Prefers the last-access time unless it is MinValue, then the cache time if the
				// cache is valid, and otherwise the cloud time.
				DateTime lastAccess = vim.Marker.api.ProjectLastAccess(Reference);
				if(lastAccess != DateTime.MinValue)
					return lastAccess;
				
				if(IsValidCache)
					return CacheModified;

				return CloudModified;
			}
		}

		public UIProjectItem(amazon.lib.RevisionControl.ProjectItem other) : base(other)
		{
		}
	}
}
