// Stands in for the Java parts of the Android binding (Mono.Android): Java.Lang.Object and String,
// Java.IO.File, and Java.Util.Calendar/TimeZone computing epoch milliseconds for a zone's local time.
namespace Java.Lang
{
    public class Object
    {
    }

    public interface ICharSequence
    {
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname)
        {
            // GetFullPath also removes "." and ".." segments, whereas Java's getAbsolutePath keeps
            // them.
            AbsolutePath = System.IO.Path.GetFullPath(pathname);
        }

        public string AbsolutePath { get; }

        /// <summary>Sets or clears the owner's read permission; false when the file does not exist.</summary>
        public bool SetReadable(bool readable)
        {
            if (!System.IO.Path.Exists(AbsolutePath) || OperatingSystem.IsWindows())
                return false;
            var mode = System.IO.File.GetUnixFileMode(AbsolutePath);
            System.IO.File.SetUnixFileMode(AbsolutePath, readable ? mode | UnixFileMode.UserRead : mode & ~UnixFileMode.UserRead);
            return true;
        }
    }
}

namespace Java.Util
{
    public enum CalendarField
    {
        Year = 1,
        Month = 2,
        DayOfMonth = 5,
        HourOfDay = 11,
        Minute = 12
    }

    public class TimeZone : Java.Lang.Object
    {
        internal TimeZoneInfo Zone { get; private init; }

        /// <summary>
        /// An unknown id throws TimeZoneNotFoundException here; Java's getTimeZone gives the GMT
        /// zone instead.
        /// </summary>
        public static TimeZone GetTimeZone(string id) => new() { Zone = TimeZoneInfo.FindSystemTimeZoneById(id) };
    }

    public class Calendar : Java.Lang.Object
    {
        const int Second = 13, Millisecond = 14;

        readonly TimeZoneInfo zone;
        readonly int[] fields = new int[15];

        Calendar(TimeZoneInfo zone)
        {
            this.zone = zone;
            var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            fields[(int)CalendarField.Year] = now.Year;
            fields[(int)CalendarField.Month] = now.Month - 1;
            fields[(int)CalendarField.DayOfMonth] = now.Day;
            fields[(int)CalendarField.HourOfDay] = now.Hour;
            fields[(int)CalendarField.Minute] = now.Minute;
            fields[Second] = now.Second;
            fields[Millisecond] = now.Millisecond;
        }

        /// <summary>A calendar at the current time in the zone, as Java's.</summary>
        public static Calendar GetInstance(TimeZone zone) => new(zone.Zone);

        /// <summary>Month is 0-based; out-of-range values roll over (lenient), as in Java.</summary>
        public void Set(CalendarField field, int value)
        {
            fields[(int)field] = value;
        }

        public long TimeInMillis
        {
            get
            {
                var local = new DateTime(fields[(int)CalendarField.Year], 1, 1)
                    .AddMonths(fields[(int)CalendarField.Month])
                    .AddDays(fields[(int)CalendarField.DayOfMonth] - 1)
                    .AddHours(fields[(int)CalendarField.HourOfDay])
                    .AddMinutes(fields[(int)CalendarField.Minute])
                    .AddSeconds(fields[Second])
                    .AddMilliseconds(fields[Millisecond]);
                return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUnixTimeMilliseconds();
            }
        }
    }
}
