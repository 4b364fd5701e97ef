using System;

/// <summary>
/// Flag checks on the viewer's [Flags] enums: value.Has(flag) is true when all bits of flag are set.
/// </summary>
public static class EnumExtensions
{
	public static bool Has<T>(this T value, T flag) where T : struct, Enum
	{
		ulong bits = Convert.ToUInt64(flag);
		return (Convert.ToUInt64(value) & bits) == bits;
	}
}
