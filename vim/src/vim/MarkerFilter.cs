/*
 * Decides whether a marker passes a filter made of a status category, a title or id substring,
 * watcher, tag and assignee lists, and per-property clash lists. IsFiltered runs these tests in
 * that order and returns false at the first one that fails, so reaching the end means the marker
 * is shown. Callers fill the public lists and flags before calling it. The constructor starts with
 * NotClosed and All clashes and empty lists, which together admit every non-closed marker.
 * IsClashFiltered and IsAssignedFiltered are also public and can be used on their own.
 */
using System;
using System.Collections.Generic;

namespace vim
{
	public class MarkerFilter
	{
	
		protected Category _category;
		protected Clashes _clashes;

		public List<string> watchers = new List<string>();
		public bool tags_or;
		public List<string> tags = new List<string>();
	    public List<string> assigneds = new List<string>();
	    public string subString = string.Empty;
		/// <summary>
		/// Indexed by the Marker.ClashProp value cast to int. An empty list puts no constraint on
		/// that property.
		/// </summary>
		public List<string>[] clash_lists;
		public bool[] clash_or;

		public MarkerFilter()
		{
		    category = Category.NotClosed;
		    clashes = Clashes.All;

		    // Both arrays have seven slots. Properties not set to true here keep false, so all
		    // their listed values are required rather than any one.
		    clash_lists = new List<string>[7];
            clash_or =  new bool[7];
            clash_or[(int)Marker.ClashProp.SourceFile] = true;
            clash_or[(int)Marker.ClashProp.Test] = true;
            clash_or[(int)Marker.ClashProp.Category] = true;
            clash_or[(int)Marker.ClashProp.Discipline] = true;
            clash_or[(int)Marker.ClashProp.Level] = true;
            for (int i = 0; i < clash_lists.Length; ++i )
                clash_lists[i] = new List<string>();
		}

		public enum Category
		{
			MyOpen = 0,
			MyReported,
			MyWatched,
			Closed,
			NotClosed
		}

		public enum Clashes
		{
			Only = 0,
			No,
			All,
			/// <summary>
			/// ALL has the same value as All.
			/// </summary>
			ALL = All
		}

		public virtual Category category
		{
		    get { return _category; }
			set{ 
				if(_category != value)
				{
					_category = value;
				}
			}
		}

		public virtual Clashes clashes
		{
		    get { return _clashes; }
			set{ 
				if(_clashes != value)
				{
					_clashes = value;
				}
			}
		}

        /// <summary>
        /// Markers without a clash always pass. For a clashing marker, each non-empty list must
        /// match: any one value when clash_or is true, every value otherwise.
        /// </summary>
        public bool IsClashFiltered(Marker m)
        {
            if( m.IsExistClash() )
            {
                for (int i = 0; i<clash_lists.Length; ++i)
                {
                    var l = clash_lists[i];
                    if( l.Count > 0 )
                    {
                        if( clash_or[i] )
                        {
                            if (!m.IsExistOneOfClashProps((Marker.ClashProp)i, l))
                                return false;
                        }
                        else
                        {
                            if (!m.IsExistAllClashProps((Marker.ClashProp)i, l))
                                return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// An empty assigneds list passes every marker. Otherwise m.Assigned must equal one entry
        /// exactly, with case-sensitive ordinal comparison.
        /// </summary>
        public bool IsAssignedFiltered(Marker m)
        {
            if (assigneds.Count > 0)
            {
                bool founded = false;
                foreach (var a in assigneds)
                {
                    if (string.Equals(m.Assigned, a))
                    {
                        founded = true;
                        break;
                    }
                }
                if( !founded )
                    return false;
            }
            return true;
        }

		/// <summary>
		/// Returns true when the marker passes every active test.
		/// </summary>
		public bool IsFiltered(Marker m)
		{
			switch(category)
			{
			case Category.MyOpen:
				if(m.Status == Marker.StatusEnum.Solved || m.Status == Marker.StatusEnum.Closed)
                    return false;
			    // MyOpen also drops Solved markers, and keeps only those assigned to the current
			    // user.
			    if( m.Assigned != UserInfo.CurrentUserEMail )
			        return false;
				break;
			  
			case Category.MyReported:
			    if( m.Reporter != UserInfo.CurrentUserEMail )
			        return false;
			    if (m.Status == Marker.StatusEnum.Closed)
					return false;
					break;
			  
			case Category.MyWatched:
			    if (m.Status == Marker.StatusEnum.Closed)
					return false;
			    // A marker assigned to the current user passes without any watcher check;
			    // otherwise a null Watchers list fails.
			    if(m.Assigned != UserInfo.CurrentUserEMail )
			    {
                    if (m.Watchers == null)
                        return false;

                    bool founded = false;
                    foreach(var w in m.Watchers)
                    {
                        if (w == UserInfo.CurrentUserEMail)
                        {
                            founded = true;
                            break;
                        }    
                    }
				    if( !founded )
					    return false;
			    }
			    break;
			  
			case Category.Closed:
				if(m.Status != Marker.StatusEnum.Closed)
					return false;
			     break;
			  
			case Category.NotClosed:
				if(m.Status == Marker.StatusEnum.Closed)
					return false;
			    break;
			}

            // A null or empty title skips this test entirely. If the title misses, the id text is
            // tried with a case-sensitive search: subString "12" with title "Crash" and Id 312
            // passes.
            if (!string.IsNullOrEmpty(subString) && !string.IsNullOrEmpty(m.Title) && m.Title.IndexOf(subString, StringComparison.InvariantCultureIgnoreCase) < 0 )
            {
                if (m.Id.ToString().IndexOf(subString) < 0)
                    return false;
            }

			if (watchers.Count > 0 )
			{
                int count = 0;
                // A null watchersSet leaves count at 0, so a marker with no watcher set fails
                // whenever the list is non-empty.
                if( m.watchersSet != null )
				    foreach (var w in watchers)
				    {
					    if (m.watchersSet.Contains(w))
						    ++count;
				    }
				if (count != watchers.Count)
					return false;
			}

			 
			if (tags.Count > 0 )
			{
                int count = 0;
                if (m.tagsSet != null)
				foreach(var t in tags)
				{
					if(m.tagsSet.Contains(t))
						++count;
				}
				// With tags {a, b} and a marker tagged only a, count is 1: this passes when
				// tags_or is true and fails when it is false.
				if(tags_or)
				{
					if(count==0)
						return false;
				}
				else
				{
					if(count != tags.Count)
						return false;
				}
             }

		   if (assigneds.Count > 0)
		   {
		       bool founded = false;
               foreach (var a in assigneds)
               {
                   if (string.Equals(m.Assigned, a))
                   {
                       founded = true;
                       break;
                   }
               }
               if (!founded)
                   return false;
           }

			switch(clashes)
			{
			case Clashes.Only:
				if(!m.IsExistClash())
					return false;
                break;
			case Clashes.No:
				if(m.IsExistClash())
					return false;
			    // Markers without a clash have no clash properties to match, so the clash lists
			    // are skipped. All falls through to the list check.
			    return true; // without any check
			}


		    return IsClashFiltered(m);
		}
	}
}
