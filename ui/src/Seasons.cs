/// <summary>
/// Day-time and season enums; both start with eUnknown at value 0, the default of an unset field.
/// </summary>
public enum DayTimeType
{
    eUnknown,
	eMorning,
	eDay,
	eEvening,
	eNight
}

public enum SeasonType
{
    eUnknown,
	eWinter,
	eSpring,
	eSummer,
	eAutumn
}
