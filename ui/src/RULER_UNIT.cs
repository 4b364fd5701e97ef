/*
 * Ruler units; RU_TOTAL equals 5, the count of units before it.
 */
using UnityEngine;

public enum RULER_UNIT
{
	RU_METER,
	RU_INCHES,
	RU_MILLIMETER,
	RU_FEET,
	RU_CENTIMETER,
	RU_TOTAL
}
