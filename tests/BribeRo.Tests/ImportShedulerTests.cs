using System;
using System.Collections.Generic;
using vim;
using Xunit;
using ImportSheduler = BribeRo.AppShareGUIMaster.ImportSheduler;

namespace BribeRo.Tests
{
	/// <summary>
	/// When a scheduled export runs (ImportSheduler.NextImportDateTime): weekday bits with Sunday
	/// as 1, the enabled bit 0x80, the time of day, excluded days, missed times and a started run.
	/// </summary>
	public class ImportShedulerTests
	{
		const int Active = 0x80;
		const int Monday = 1 << 1, Wednesday = 1 << 3, Friday = 1 << 5;
		static readonly TimeSpan TwoAM = new TimeSpan(2, 0, 0);
		// 2026-12-14 is a Monday.
		static readonly DateTime Monday14 = new DateTime(2026, 12, 14);

		static ImportLocalLocation schedule(int days, List<long> exclude = null)
		{
			return new ImportLocalLocation { days_of_week = days, time_of_day = TwoAM.Ticks, days_exclude = exclude };
		}

		static DateTime next(ImportLocalLocation loc, DateTime from, DateTime end, bool isSkip, bool skip, out bool excluded)
		{
			return ImportSheduler.NextImportDateTime(loc, from, isSkip, end, skip, out excluded);
		}

		[Fact]
		public void NextTimeIsOnAScheduledWeekdayAtTheTimeOfDay()
		{
			bool excluded;
			var loc = schedule(Active | Wednesday | Friday);
			Assert.Equal(Monday14.AddDays(2) + TwoAM, next(loc, Monday14.AddHours(12), Monday14, false, false, out excluded));
			// A time later the same day already passed: the next scheduled day follows.
			Assert.Equal(Monday14.AddDays(4) + TwoAM, next(loc, Monday14.AddDays(2).AddHours(3), Monday14, false, false, out excluded));
			Assert.False(excluded);
		}

		[Fact]
		public void ScheduleOffOrWithoutDaysGivesNoTime()
		{
			bool excluded;
			Assert.Equal(DateTime.MinValue, next(schedule(Monday | Friday), Monday14, Monday14, false, false, out excluded));
			Assert.Equal(DateTime.MinValue, next(schedule(Active), Monday14, Monday14, false, false, out excluded));
			Assert.Equal(DateTime.MinValue, next(null, Monday14, Monday14, false, false, out excluded));
		}

		[Fact]
		public void ExcludedDayIsMarkedOrPassedOver()
		{
			bool excluded;
			var loc = schedule(Active | Monday | Wednesday, new List<long> { Monday14.AddDays(2).Ticks });
			DateTime from = Monday14.AddHours(12);
			Assert.Equal(Monday14.AddDays(2) + TwoAM, next(loc, from, from, false, false, out excluded));
			Assert.True(excluded);
			Assert.Equal(Monday14.AddDays(7) + TwoAM, next(loc, from, from, false, true, out excluded));
			Assert.False(excluded);
		}

		[Fact]
		public void MissedTimesRunOnceAtTheLastOfThem()
		{
			bool excluded;
			var loc = schedule(Active | 0x7f);
			// Marker on Monday, scheduler started on Thursday noon: Monday to Thursday 02:00 were
			// missed and collapse into Thursday 02:00.
			Assert.Equal(Monday14.AddDays(3) + TwoAM, next(loc, Monday14, Monday14.AddDays(3).AddHours(12), false, true, out excluded));
		}

		[Fact]
		public void StartedRunIsSkippedOnlyWhenAsked()
		{
			bool excluded;
			var loc = schedule(Active | Monday | Wednesday);
			DateTime end = Monday14.AddHours(12);
			Assert.Equal(Monday14 + TwoAM, next(loc, Monday14, end, true, false, out excluded));
			Assert.Equal(Monday14.AddDays(2) + TwoAM, next(loc, Monday14, end, true, true, out excluded));
		}
	}
}
