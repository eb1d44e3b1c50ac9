using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

// What this add-on may do, and the environment the licensing reads and writes.
namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// What the licence allows at the moment, as read by the licensing and shown to the journal.
    /// </summary>
    public sealed class EntitlementStatus
    {
        public AccessState State { get; set; }
        public int DaysLeft { get; set; }
        public string Licensee { get; set; }
        public string LicenceId { get; set; }
        public string Problem { get; set; }

        /// <summary>
        /// Only Locked stops journaling, so every other state, including any trial state, allows
        /// it.
        /// </summary>
        public bool AllowsJournaling { get { return State != AccessState.Locked; } }

        // Compares the state, the days left, the problem and the licence ID.
        internal bool SameAs(EntitlementStatus o)
        {
            // Licensee is left out, so a status that differs only in Licensee counts as the same.
            // A null status never matches.
            return o != null && o.State == State && o.DaysLeft == DaysLeft
                && o.Problem == Problem && o.LicenceId == LicenceId;
        }
    }

    // Everything the live licensing depends on, held as values. This lets it run against
    // files and test stores without NinjaTrader.
    public sealed class LicensingEnvironment
    {
        // The clock's reading.
        public Func<DateTime> UtcNow { get; set; }

        // The places the trial's record is kept.
        public IList<ITrialStore> Stores { get; set; }

        // NinjaTrader's Machine ID.
        public Func<string> ReadMachineId { get; set; }
        public byte[] PublicKeyDer { get; set; }
        public string LicencePath { get; set; }
        public string NoticesPath { get; set; }

        // Logs a line and also writes it to NinjaTrader's log, as a warning or as information.
        public Action<string, bool> WriteNotice { get; set; }

        /// <summary>
        /// The trial record is kept in two places: a registry key and a file under the machine-wide
        /// application data folder.
        /// </summary>
        public static LicensingEnvironment Default()
        {
            var machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return new LicensingEnvironment
            {
                UtcNow = delegate { return DateTime.UtcNow; },
                Stores = new List<ITrialStore>
                {
                    new RegistryTrialStore(@"Software\Talnozo\TradeJournal"),
                    new FileTrialStore(Path.Combine(machine, @"Talnozo\TradeJournal\trial.dat")),
                },
                ReadMachineId = ReadNinjaMachineId,
                PublicKeyDer = Licence.ProductionPublicKeyDer,
                LicencePath = Path.Combine(JournalStore.RootDir, "licence.txt"),
                NoticesPath = Path.Combine(JournalStore.RootDir, "notices.txt"),
                WriteNotice = delegate(string text, bool warning)
                {
                    // The journal's own log is written first, so the line is kept even when
                    // NinjaTrader's log throws.
                    JournalStore.Log(text);
                    try { NinjaTrader.NinjaScript.NinjaScript.Log(text, warning ? LogLevel.Warning : LogLevel.Information); }
                    catch (Exception exc) { JournalStore.Log("Could not write to NinjaTrader's log: " + exc.Message); }
                },
            };
        }

        // UserEntitlement.MachineId, falling back to License.MachineId when that doesn't
        // give a usable ID.
        private static string ReadNinjaMachineId()
        {
            string id = null;
            try { id = UserEntitlement.MachineId; }
            catch (Exception exc) { JournalStore.Log("UserEntitlement.MachineId failed: " + exc.Message); }
            // A null from Normalise marks an ID that cannot be used. License.MachineId is then
            // returned as it is.
            if (MachineCode.Normalise(id) != null) return id;
            return License.MachineId;
        }
    }
}
