using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// The places the trial keeps its record.
namespace NinjaTrader.TradeJournal
{
    public interface ITrialStore
    {
        // Where it lives.
        string Name { get; }

        // The stored record, or null when nothing is there or it can't be read.
        string Read();

        // True when it was written.
        bool Write(string record);
    }

    public sealed class TrialStatus
    {
        public bool Started { get; set; }
        public bool Expired { get; set; }

        // A record was there but its seal doesn't hold. This is reported as the trial
        // being over.
        public bool Tampered { get; set; }
        public int DaysLeft { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
}

// The trial clock: seven days from the first launch. The record is written to every
// store and sealed, so an edited record ends the trial. If the clock is set back by more
// than a day, the last time seen is read in its place.
namespace NinjaTrader.TradeJournal
{
    public static class Trial
    {
        public const int Days = 7;

        // The record's own timestamps. ISO 8601 with a literal Z, so string order is time order.
        private const string Stamp = "yyyy-MM-ddTHH:mm:ssZ";

        // The key the trial record is sealed with.
        private static readonly byte[] SealKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };

        // {"v":1,"started":"…","last_seen":"…"}
        private static readonly Regex RecordJson = new Regex("^\\{\"v\":1,\"started\":\"([^\"]+)\",\"last_seen\":\"([^\"]+)\"\\}$");

        // Reads every store. On the first run it writes the start to all of them.
        public static TrialStatus Evaluate(DateTime nowUtc, IList<ITrialStore> stores)
        {
            return Evaluate(nowUtc, stores, false);
        }

        // Evaluate, then record this launch as the last time seen.
        public static TrialStatus Touch(DateTime nowUtc, IList<ITrialStore> stores)
        {
            return Evaluate(nowUtc, stores, true);
        }

        private static TrialStatus Evaluate(DateTime now, IList<ITrialStore> stores, bool touch)
        {
            now = ToUtc(now);
            var anyFound = false;
            var anyValid = false;
            // These bounds are replaced by the first valid record, so they never reach the result.
            var started = DateTime.MaxValue;
            var lastSeen = DateTime.MinValue;
            var isValid = new bool[stores.Count];

            // The earliest start and the latest sighting across every record whose seal holds.
            for (var i = 0; i < stores.Count; i++)
            {
                var json = SafeRead(stores[i]);
                if (string.IsNullOrEmpty(json)) continue;
                anyFound = true;
                DateTime s, l;
                // A record that fails the seal still counts as found. That keeps the first-launch
                // path from running and leads to Tampered if no store is valid.
                if (!TryParse(json, out s, out l)) continue;
                isValid[i] = true;
                anyValid = true;
                if (s < started) started = s;
                if (l > lastSeen) lastSeen = l;
            }

            // The first-launch path runs only when every store is empty or unreadable.
            if (!anyFound) // first launch: write everywhere
            {
                WriteAll(stores, Record(now, now), null);
                return new TrialStatus
                {
                    Started = true,
                    DaysLeft = Days,
                    StartedUtc = now,
                    LastSeenUtc = now,
                };
            }
            if (!anyValid) // all tampered or unreadable
            {
                return new TrialStatus { Expired = true, Tampered = true, DaysLeft = 0 };
            }

            // If the clock was set back by more than a day, the time read is the last time seen.
            var rollback = now < lastSeen.AddHours(-24);
            var ceiling = rollback ? lastSeen : now;

            // The last time seen moves forward only when touching.
            var advances = touch && ceiling > lastSeen;
            // lastSeen never moves backwards.
            if (advances) lastSeen = ceiling;
            // When lastSeen hasn't moved, stores already holding this record are skipped. Missing,
            // invalid or older ones are rewritten, so all stores converge on the earliest start
            // and latest sighting.
            WriteAll(stores, Record(started, lastSeen), advances ? null : isValid);

            var endsUtc = started.AddDays(Days);
            // Reaching exactly seven days after the start ends the trial.
            var expired = ceiling >= endsUtc;
            // Partial days round up. For example, 3.25 days left shows 4. The result is held
            // between 1 and Days, so a start later than ceiling still shows 7.
            var daysLeft = expired ? 0 : Math.Max(1, Math.Min(Days, (int)Math.Ceiling((endsUtc - ceiling).TotalDays)));
            return new TrialStatus
            {
                Expired = expired,
                DaysLeft = daysLeft,
                StartedUtc = started,
                LastSeenUtc = lastSeen,
            };
        }

        // The payload and its seal, joined by a full stop.
        public static string Seal(string json)
        {
            byte[] mac;
            // The extra 65 characters are the full stop plus 64 hex digits.
            var sb = new StringBuilder(json.Length + 65);
            using (var hmac = new HMACSHA256(SealKey))
                mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(json));
            sb.Append(json).Append('.');
            foreach (var b in mac) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // The payload, but only when the seal after the last full stop matches it.
        public static string Unseal(string record)
        {
            if (string.IsNullOrEmpty(record)) return null;
            var dot = record.LastIndexOf('.');
            // The hex seal has no full stop, so the last one separates it. An empty payload is
            // refused.
            if (dot <= 0) return null;
            var json = record.Substring(0, dot);
            // The whole record is rebuilt and compared ordinally, so a seal in upper-case hex
            // fails.
            return string.Equals(Seal(json), record, StringComparison.Ordinal) ? json : null;
        }

        private static string Record(DateTime started, DateTime lastSeen)
        {
            return Seal("{\"v\":1,\"started\":\"" + started.ToString(Stamp, CultureInfo.InvariantCulture)
                + "\",\"last_seen\":\"" + lastSeen.ToString(Stamp, CultureInfo.InvariantCulture) + "\"}");
        }

        // The two timestamps, or false for a record whose seal or shape doesn't hold.
        private static bool TryParse(string record, out DateTime started, out DateTime lastSeen)
        {
            started = lastSeen = DateTime.MinValue;
            var json = Unseal(record);
            if (json == null) return false;
            var match = RecordJson.Match(json);
            if (!match.Success) return false;
            // The stamps are read as UTC and kept with a Utc kind, so they compare with now.
            const DateTimeStyles Utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            return DateTime.TryParseExact(match.Groups[1].Value, Stamp, CultureInfo.InvariantCulture, Utc, out started)
                && DateTime.TryParseExact(match.Groups[2].Value, Stamp, CultureInfo.InvariantCulture, Utc, out lastSeen);
        }

        // A store marked in `skip` that already holds the record is not written again. If one
        // store throws, the rest are still tried.
        private static void WriteAll(IList<ITrialStore> stores, string record, bool[] skip)
        {
            for (var i = 0; i < stores.Count; i++)
            {
                // The record is re-read so that an unchanged store isn't written again.
                if (skip != null && skip[i] && SafeRead(stores[i]) == record) continue;
                // A false result from Write is ignored, and so is an exception.
                try { stores[i].Write(record); } catch { }
            }
        }

        private static string SafeRead(ITrialStore store)
        {
            try { return store.Read(); } catch { return null; }
        }

        // Local times are converted, and unspecified ones are taken as UTC. UTC times are
        // cut to the second.
        private static DateTime ToUtc(DateTime t)
        {
            if (t.Kind == DateTimeKind.Local) return t.ToUniversalTime();
            if (t.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(t, DateTimeKind.Utc);
            // UTC input is truncated to whole seconds, matching what Stamp stores.
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }
    }
}
