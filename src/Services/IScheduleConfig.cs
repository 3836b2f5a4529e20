/*
 * Schedule settings for type T: a cron expression plus a time zone.
 */
using System;

namespace recapweb.Services
{
    public interface IScheduleConfig<T>
    {
        string CronExpression { get; set; }
        TimeZoneInfo TimeZoneInfo { get; set; }
    }
}
