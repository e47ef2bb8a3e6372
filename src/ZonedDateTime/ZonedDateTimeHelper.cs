namespace ZonedDateTime;

/// <summary>
/// Time in the application's zone, "SE Asia Standard Time" (UTC+7).
/// </summary>
public static class ZonedDateTimeHelper
{
    public static DateTime Now => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "SE Asia Standard Time");
}
