/*
 * Decides whether the journal runs licensed, on trial or locked, caches that decision in one
 * static field and hands it to every caller through Current. Evaluate builds the status in one of
 * two ways. It prefers licence text held for this session, or else the text stored on disk,
 * verified against the machine ID. Failing that, it falls back to the trial state. Refresh swaps
 * the cached value under the lock and raises Changed only when an earlier value existed and
 * differs. Install verifies and stores a licence and then refreshes, an optional hourly timer
 * refreshes on its own, and Configure swaps the environment and clears the cache so the next read
 * re-evaluates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace NinjaTrader.TradeJournal
{
    public static class Entitlement
    {
        public const string NoMachineId = "NinjaTrader didn't report a Machine ID. Restart NinjaTrader, then try again.";

        public const string SaveFailed = "Couldn't save the licence: ";

        public const string NotNeeded = "This edition of Trade Journal doesn't need a licence.";

        /// <summary>
        /// With this false, MachineId returns null, Install refuses, the timer never starts and
        /// Evaluate reports the Personal state without touching any file.
        /// </summary>
        private static readonly bool commercial = true;

        /// <summary>
        /// Guards env, current, sessionLicence and hourly; Evaluate runs entirely inside it,
        /// including its file reads, the trial update and notice writing.
        /// </summary>
        private static readonly object sync = new object();

        private static LicensingEnvironment env;

        private static EntitlementStatus current;

        /// <summary>
        /// Licence text verified by Install during this run; Evaluate prefers it over the stored
        /// file, so a licence keeps working after a failed save until Configure clears it.
        /// </summary>
        private static string sessionLicence;

        private static Timer hourly;

        public static event EventHandler Changed;

        public static void Configure(LicensingEnvironment environment)
        {
            lock (sync)
            {
                env = environment;
                // Clearing both makes the next Current re-evaluate against the new environment
                // instead of returning a status or a licence from the old one.
                current = null;
                sessionLicence = null;
            }
        }

        // The statement every caller reads. Evaluated once, cached, and rebuilt
        // when a licence is installed or by the hourly job.
        public static EntitlementStatus Current
        {
            get
            {
                EntitlementStatus now;
                // Only the read is locked; a null cache falls through to Refresh, which evaluates
                // and stores the status.
                lock (sync) now = current;
                return now ?? Refresh();
            }
        }

        public static string MachineId
        {
            get
            {
                // Null both for the non-commercial edition and when reading or normalising the ID
                // throws; Install and Evaluate treat null as no machine ID.
                if (!commercial) return null;
                try
                {
                    return MachineCode.Normalise(Env.ReadMachineId());
                }
                catch
                {
                    return null;
                }
            }
        }

        public static EntitlementStatus Refresh()
        {
            EntitlementStatus fresh;
            EntitlementStatus previous;
            lock (sync)
            {
                previous = current;
                fresh = Evaluate();
                current = fresh;
            }
            // Raised after the lock is released, so handler code never runs while it is held; the
            // first evaluation, with no previous value, never raises it.
            if (!fresh.SameAs(previous) && previous != null) RaiseChanged();
            return fresh;
        }

        public static LicenceResult Install(string text)
        {
            if (!commercial)
                return LicenceResult.Fail(NotNeeded);

            LicenceResult result;
            lock (sync)
            {
                // A missing machine ID fails here rather than storing a licence that Evaluate
                // could never verify.
                string machine = MachineId;
                if (machine == null)
                    return LicenceResult.Fail(NoMachineId);

                result = Licence.Verify(text, Env.PublicKeyDer,
                    MachineCode.FromNinjaId(machine), 1);
                if (!result.Ok) return result;

                // Kept before the save so this session is licensed even if the write below fails;
                // a failure only replaces the result message.
                sessionLicence = text;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Env.LicencePath));
                    // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the
                    // verified text.
                    File.WriteAllText(Env.LicencePath, text, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    // It works for this session; only the next start is at risk.
                    result.Message = SaveFailed + ex.Message;
                    JournalStore.Log("Licence verified but not saved: " + ex.Message);
                }
            }
            // Runs after the lock is released and re-evaluates from sessionLicence, raising
            // Changed if the state moved, for example from Trial to Licensed.
            Refresh();
            return result;
        }

        public static LicenceResult InstallFile(string path)
        {
            string text;
            try
            {
                // Read errors become a failed result rather than an exception; the text then goes
                // through the same verification as pasted licence text.
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                return LicenceResult.Fail("Couldn't read that file: " + ex.Message);
            }
            return Install(text);
        }

        // One timer for the whole process, however many windows are open.
        public static void StartHourly()
        {
            if (!commercial) return;
            lock (sync)
            {
                if (hourly != null) return;
                // The first refresh comes an hour after starting, then hourly; the callback
                // catches everything because an unhandled exception on a timer thread would end
                // the process.
                hourly = new Timer(delegate(object _)
                {
                    try { Refresh(); }
                    catch (Exception ex) { JournalStore.Log("Licence refresh failed: " + ex.Message); }
                },
                null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
            }
        }

        public static void StopHourly()
        {
            lock (sync)
            {
                // Nulling the field lets a later StartHourly create a new timer.
                if (hourly != null) hourly.Dispose();
                hourly = null;
            }
        }

        private static LicensingEnvironment Env
        {
            get
            {
                // Created lazily on first use when Configure was never called or was given null.
                if (env == null) env = LicensingEnvironment.Default();
                return env;
            }
        }

        // The decision, in full. Nothing here is allowed to throw: whatever goes
        // wrong with the licence file or the clock, a trader who installed the
        // plugin keeps their journal for the trial.
        private static EntitlementStatus Evaluate()
        {
            if (!commercial)
                return new EntitlementStatus { State = AccessState.Personal };

            try
            {
                LicensingEnvironment e = Env;
                string licenceProblem = null;
                LicenceResult licence = null;

                string machine = MachineId;
                // A licence installed this session wins over the one on disk; a missing or
                // unreadable file gives null, which leads to the trial.
                string text = sessionLicence ?? ReadStoredLicence(e.LicencePath);

                if (machine == null)
                {
                    // Without a machine ID no licence can be verified, so the message is kept as
                    // the Problem and the code falls through to the trial.
                    licenceProblem = NoMachineId;
                }
                else if (text != null)
                {
                    licence = Licence.Verify(text, e.PublicKeyDer,
                        MachineCode.FromNinjaId(machine), 1);
                    if (!licence.Ok) licenceProblem = licence.Message;
                }

                if (licence != null && licence.Ok)
                    return new EntitlementStatus
                    {
                        State = AccessState.Licensed,
                        Licensee = licence.Licensee,
                        LicenceId = licence.Id
                    };

                // Reached when there is no licence or it failed verification; the trial result
                // decides between Locked and Trial, and both carry any licence problem.
                TrialStatus trial = Trial.Touch(e.UtcNow(), e.Stores);
                EntitlementStatus status = trial.Expired
                    ? new EntitlementStatus { State = AccessState.Locked, Problem = licenceProblem }
                    : new EntitlementStatus
                    {
                        State = AccessState.Trial,
                        DaysLeft = trial.DaysLeft,
                        Problem = licenceProblem
                    };

                // Only trial and locked results get here; a valid licence returned earlier, so it
                // never produces a notice.
                EmitNotice(e, status);
                return status;
            }
            catch (Exception ex)
            {
                // Never locked out by a fault of ours.
                JournalStore.Log("Licence check failed: " + ex);
                // A fault anywhere above yields a one-day trial with the exception message as the
                // problem, instead of Locked.
                return new EntitlementStatus
                {
                    State = AccessState.Trial,
                    DaysLeft = 1,
                    Problem = ex.Message
                };
            }
        }

        private static string ReadStoredLicence(string path)
        {
            try
            {
                // A missing file gives null without logging; a read error is logged and also gives
                // null.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex)
            {
                JournalStore.Log("Could not read the licence file: " + ex.Message);
                return null;
            }
        }

        // One notice per milestone. The recorded line carries the figure, not
        // just the date, so each milestone is noticed once.
        private static void EmitNotice(LicensingEnvironment e, EntitlementStatus s)
        {
            int milestone;
            string text;
            bool locked = false;

            // Locked uses milestone 0 and trial days 1 to 3 use their own count; any other status,
            // such as 5 days left, returns without a notice.
            if (s.State == AccessState.Locked)
            {
                milestone = 0;
                text = "Trade Journal: your 7-day trial is over. Journaling and risk guardrails have stopped. Your trades are safe; buy Trade Journal to unlock them.";
                locked = true;
            }
            else if (s.State == AccessState.Trial && s.DaysLeft >= 1
                     && s.DaysLeft <= 3)
            {
                milestone = s.DaysLeft;
                text = "Trade Journal: " + milestone + (milestone == 1 ? " day" : " days")
                    + " left in your free trial. Buy it at shop.example/trade-journal. Risk guardrails stop when the trial ends.";
            }
            else return;

            // With 2 days left the marker is ":2" and the recorded line is the local date followed
            // by ":2"; a later evaluation that finds a line ending in ":2" returns before writing
            // the notice again.
            string marker = ":" + milestone;
            try
            {
                if (File.Exists(e.NoticesPath))
                {
                    foreach (string line in File.ReadAllLines(e.NoticesPath))
                        if (line.EndsWith(marker)) return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(e.NoticesPath));
                File.AppendAllText(e.NoticesPath,
                    DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + marker
                    + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // If the notices file can't be read or written, execution continues, so the notice
                // is still written but may repeat on later evaluations.
                JournalStore.Log("Could not record a trial notice: " + ex.Message);
            }

            try
            {
                e.WriteNotice(text, locked);
            }
            catch (Exception ex)
            {
                JournalStore.Log("Could not write a trial notice: " + ex.Message);
            }
        }

        private static void RaiseChanged()
        {
            // Copying the delegate first stops a concurrent unsubscribe from nulling it mid-call;
            // each handler runs in its own try so one failure doesn't stop the rest, and the
            // sender is null because the class is static.
            EventHandler handlers = Changed;
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                EventHandler handler = (EventHandler)d;
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    JournalStore.Log("Licence change handler failed: " + ex.Message);
                }
            }
        }
    }
}
