using System;
using System.Globalization;
using System.Text;

namespace DailySeeds.Core
{
    /// <summary>One daily or weekly seed period.</summary>
    internal sealed class SeedPeriod
    {
        /// <summary>Daily: UTC date yyyy-MM-dd. Weekly: ISO week yyyy-Www.</summary>
        public string Id;
        public DateTime EndUtc;

        public TimeSpan TimeLeft(DateTime nowUtc) => EndUtc - nowUtc;
    }

    internal static class SeedSchedule
    {
        public static SeedPeriod Current(RunMode mode) => ForInstant(mode, DateTime.UtcNow);

        /// <summary>The period of the mode that contains this instant (read as UTC unless marked local).</summary>
        public static SeedPeriod ForInstant(RunMode mode, DateTime instant)
        {
            if (instant.Kind == DateTimeKind.Local) instant = instant.ToUniversalTime();
            var day = DateTime.SpecifyKind(instant.Date, DateTimeKind.Utc);
            if (mode == RunMode.Daily)
                return new SeedPeriod { Id = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), EndUtc = day.AddDays(1) };
            // Weeks run Monday to Monday; a Monday's week ends on the next Monday.
            int untilMonday = ((int)DayOfWeek.Monday - (int)day.DayOfWeek + 7) % 7;
            return new SeedPeriod
            {
                Id = ISOWeek.GetYear(day).ToString("0000", CultureInfo.InvariantCulture) + "-W" +
                     ISOWeek.GetWeekOfYear(day).ToString("00", CultureInfo.InvariantCulture),
                EndUtc = day.AddDays(untilMonday == 0 ? 7 : untilMonday),
            };
        }

        /// <summary>Offline run seed: SplitMix64(Fnv1a64(salt|periodId|difficulty)).</summary>
        public static ulong DeriveRunSeed(SeedPeriod period, string difficulty, string salt)
        {
            return SeedMath.SplitMix64(SeedMath.Fnv1a64(salt + "|" + period.Id + "|" + difficulty));
        }
    }

    internal static class SeedMath
    {
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        /// <summary>FNV-1a 64 over the text's UTF-8 bytes (null counts as empty).</summary>
        public static ulong Fnv1a64(string text) => Fnv1a64(Encoding.UTF8.GetBytes(text ?? ""));

        /// <summary>FNV-1a 64 over bytes, continuing from an earlier hash when one is given.</summary>
        public static ulong Fnv1a64(byte[] bytes, ulong hash = FnvOffset)
        {
            foreach (byte b in bytes)
            {
                hash ^= b;
                hash *= FnvPrime;
            }
            return hash;
        }

        public static ulong SplitMix64(ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        /// <summary>16 lowercase hex digits.</summary>
        public static string ToHex(this ulong value) => value.ToString("x16", CultureInfo.InvariantCulture);
    }
}
