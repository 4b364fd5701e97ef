using System;

namespace ImportAndSync
{
/// <summary>
/// Days of an import schedule, as the bits of days_of_week (Sunday is bit 0, as DayOfWeek); bit 7
/// (the schedule being on) is kept apart by the models.
/// </summary>
[Flags]
public enum ScheduleDayEnum
{
	None = 0,
	Sunday = 1 << 0,
	Monday = 1 << 1,
	Tuesday = 1 << 2,
	Wednesday = 1 << 3,
	Thursday = 1 << 4,
	Friday = 1 << 5,
	Saturday = 1 << 6
}
}
