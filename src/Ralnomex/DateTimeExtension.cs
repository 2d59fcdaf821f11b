/*
 * Drops sub-second ticks; the result's Kind is always Unspecified.
 */
namespace Ralnomex;

internal static class DateTimeExtension
{
    public static DateTime ZeroMilliseconds(this DateTime value)
    {
        return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
    }
}
