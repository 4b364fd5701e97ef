/*
 * Static UI helpers for marker lists: checks whether selected markers agree on a field, formats
 * deadlines, and compares markers for sorting. Every IsSame check returns true for an empty list.
 * Sorting goes through MarkerCompare, which ranks by notification count first, then by the
 * secondary comparer and, on a tie, by the optional third. The static fields Ascending,
 * IgnoreNotification, secondary and third are read on every comparison, so changing them changes
 * every later sort.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using aux;
using vim;
using System.Linq;
using System.Globalization;
using services;
using Daltalia.Localization;

public static class MarkersHelper
{
	public static bool IsSameSatuses( List<MarkerComponent> datas )
	{
		if( !datas.Any() )
			return true;

		var compareTo = datas[0].data.Status;
		return datas.TrueForAll( m => m.data.Status == compareTo );
	}

	public static bool IsSameDeadline( List<MarkerComponent> datas )
	{
		if( !datas.Any() )
			return true;

		var compareTo = datas[0].data.Deadline;
		// TimeSpan.Days truncates toward zero, so deadlines less than 24 hours apart count as the
		// same, even across a date boundary: 22:00 and 21:00 the next day are 23 hours apart, Days
		// 0.
		return datas.TrueForAll( m => ( m.data.Deadline - compareTo ).Days == 0 );
	}

	public static string GetDeadlineString( DateTime deadline )
	{
		if( TypeHelper.IsDeadlineNone( deadline ) )
			return UserText.None;

		CultureInfo culture = Singleton<LocalizationImpl>.Instance.currentCulture;
		// Converted to local time and formatted with the current localization culture, so month
		// abbreviations follow the UI language.
		return deadline.ToLocalTime().ToString( "dd/MMM/yyyy", culture );
	}

	public static bool IsSameAssignee( List<MarkerComponent> datas )
	{
		if( !datas.Any() )
			return true;

		var compareTo = datas[0].data.Assigned;
		return datas.TrueForAll( m => m.data.Assigned == compareTo );
	}

	public static bool IsSameReporter( List<MarkerComponent> datas )
	{
		if( !datas.Any() )
			return true;
		
		var compareTo = datas[0].data.Reporter;
		return datas.TrueForAll( m => m.data.Reporter == compareTo );
	}

	public static bool IsSameUserWatch( List<MarkerComponent> datas, out bool isWatcher )
	{
		isWatcher = false;
		if( !datas.Any() )
			return true;

		Markers2 markers2 = Singleton<Markers2>.Instance;
		// isWatcher gives the first marker's state; it holds for the whole set only when the
		// method returns true.
		isWatcher = markers2.UserIsWatcher( datas[0].data );

		var compareTo = isWatcher;
		return datas.TrueForAll( m => markers2.UserIsWatcher( m.data ) == compareTo );
	}

	public static bool IsSameVisibility( List<MarkerComponent> datas, out bool isPublic )
	{
		isPublic = false;
		if( !datas.Any() )
			return true;

		isPublic = TypeHelper.IsPublic( datas[0].data );

		var compareTo = isPublic;
		return datas.TrueForAll( m => TypeHelper.IsPublic( m.data ) == compareTo );
	}

	public class MarkerComparer : IComparer<MarkerElement2>
	{
		public int Compare( MarkerElement2 x, MarkerElement2 y )
		{	
			return MarkerCompare( x, y );
		}
	}
	
	public static bool Ascending = true;
	public static bool IgnoreNotification = false;

	public static Func<vim.Marker,vim.Marker, int> notifCompare = MarkerCompareByNotificatoin;
	public static Func<vim.Marker,vim.Marker, int> secondary = MarkerCompareByCreatedDate;
	public static Func<vim.Marker,vim.Marker, int> third = null;

	public static int MarkerCompare( MarkerElement2 m1, MarkerElement2 m2 )
	{
		return MarkerCompareInternal( m1.markerComponent.data, m2.markerComponent.data );
	}
	
	static int MarkerCompareInternal( vim.Marker m1, vim.Marker m2 )
	{
		// Ascending does not reverse the notification ranking: markers with more notifications
		// come first in both directions.
		int rslt = IgnoreNotification ? 0 : notifCompare( m1, m2 );
		if( rslt == 0 )
		{
			return Ascending ? MarkerCompareInternal2( m1, m2 ) : MarkerCompareInternal2( m2, m1 );
		}
		return rslt;
	}

	static int MarkerCompareInternal2( vim.Marker m1, vim.Marker m2 )
	{
		int sec = secondary( m1, m2 );
		return sec != 0 ? sec : ( third != null ? third( m1, m2 ) : 0 );
	}

	public static int MarkerCompareByNotificatoin( vim.Marker m1, vim.Marker m2 )
	{
		int res1 = MarkerNotifications( m1 );
		// Arguments are reversed so the marker with more notifications (0 to 2) sorts first.
		return MarkerNotifications( m2 ).CompareTo( res1 );
	}

	public static int MarkerCompareByCreatedDate( vim.Marker m1, vim.Marker m2 )
	{
		// Newest first; equal creation times fall back to descending Id, so ties always get the
		// same order.
		int rslt = m2.Created.CompareTo( m1.Created );
		if( rslt == 0 )
			return m2.Id.CompareTo( m1.Id );
		return rslt;
	}

	public static int MarkerCompareByStatus( vim.Marker m1, vim.Marker m2 )
	{
		return ( ( int )m1.Status ).CompareTo( ( int )m2.Status );
	}

	public static int MarkerCompareByAssigne( vim.Marker m1, vim.Marker m2 )
	{
		AccountController ac = Singleton<AccountController>.Instance;
		ralveto.Project.TeamUser assigned1 = ac.FindUser( m1.Assigned );
		ralveto.Project.TeamUser assigned2 = ac.FindUser( m2.Assigned );

		// Markers whose Assigned resolves to a team user come before unresolved ones; when neither
		// resolves, the raw Assigned values are compared, with a null Assigned last.
		if( assigned1 == null || assigned2 == null )
		{
			if( assigned1 == assigned2 )
			{
				if( m1.Assigned == null || m2.Assigned == null )
				{
					if( m1.Assigned == m2.Assigned )
						return 0;

					return m2.Assigned == null ? -1 : 1;
				}
				return m1.Assigned.CompareTo( m2.Assigned );
			}
			return assigned2 == null ? -1 : 1;
		}

		return assigned1.FullName.CompareTo( assigned2.FullName );
	}

    public static int MarkerCompareByDeadline( vim.Marker m1, vim.Marker m2 )
    {
        bool m1DLN = (m1.Deadline == DateTime.MinValue);
        bool m2DLN = (m2.Deadline == DateTime.MinValue);

        // A missing deadline is stored as DateTime.MinValue; true.CompareTo(false) is 1, so
        // markers without a deadline sort after dated ones instead of first.
        if (m1DLN != m2DLN)
            return m1DLN.CompareTo(m2DLN);

		return m1.Deadline.CompareTo( m2.Deadline );
    }

    public static int MarkerNotifications( vim.Marker mrk )
	{
        int quantity = 0;
        // Counts one for an unread marker and one for any unread comments, so the result is 0, 1
        // or 2, and always 0 when TypeHelper.ShowNotification is false.
        if (TypeHelper.ShowNotification(mrk))
        {
            if (mrk.Unread)
                quantity++;
            if (mrk.UnreadComments > 0)
                quantity++;
        }
        return quantity;
	}
}
