/*
 * Checks whether a daily scheduled operation should run at a given instant, judged on Korea
 * Standard Time, and defines a record summarizing a planned mod cleanup.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace AlroMex.ValheimLauncher.Core;
public static class SchedulePolicy {
  public static DateTimeOffset KoreanTime(DateTimeOffset instant)=>TimeZoneInfo.ConvertTime(instant,TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time"));
  /// <summary>
  /// Due only if enabled, not yet run on today's Korean date, and the "HH:mm" time matches the
  /// Korean hour and minute exactly. For example, "04:30" matches 04:30:59 but not 04:31, and an
  /// unparsable time is never due.
  /// </summary>
  public static bool IsDue(ScheduledOperation schedule,DateTimeOffset instant){var kst=KoreanTime(instant);return schedule.Enabled&&schedule.LastRunDate!=DateOnly.FromDateTime(kst.DateTime)&&TimeOnly.TryParseExact(schedule.Time,"HH:mm",out var t)&&kst.Hour==t.Hour&&kst.Minute==t.Minute;}
}
public sealed record ModCleanupPlan(string InstallPath,IReadOnlyList<string> Entries,int FileCount,long Bytes);
