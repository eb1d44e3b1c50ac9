/*
 * Persists the journal's state as XML files in a TradeJournal folder under the user data
 * directory, and runs a file-based handoff for reopening a window across sessions. Loads, saves
 * and hint and ack writes all run under one static lock. Loads return an empty list or default
 * settings when a file is missing or unreadable. Saves write a temporary file and swap it in
 * through ReplaceFile. Failures are logged to tradejournal.log instead of thrown. The handoff
 * pairs WriteReopenHint with TakeReopenHint, and AppendReopenAck with HasReopenAck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using NinjaTrader.Core;

namespace NinjaTrader.TradeJournal
{
    public static class JournalStore
    {
        /// <summary>
        /// The lock is an in-process monitor, so it orders threads within this process, while the
        /// share mode on each FileStream governs other handles to the same file.
        /// </summary>
        private static readonly object fileLock = new object();   // serializes all file access

        /// <summary>
        /// Each path is rebuilt from Globals.UserDataDir on every access, so all of them follow
        /// that directory.
        /// </summary>
        public static string RootDir { get { return Path.Combine(Globals.UserDataDir, "TradeJournal"); } }
        public static string TradesFile { get { return Path.Combine(RootDir, "trades.xml"); } }
        public static string SettingsFile { get { return Path.Combine(RootDir, "settings.xml"); } }
        public static string ProcessedFile { get { return Path.Combine(RootDir, "processed.xml"); } }
        public static string OpenFile { get { return Path.Combine(RootDir, "open.xml"); } }
        public static string LocksFile { get { return Path.Combine(RootDir, "risk.xml"); } }
        public static string LogFile { get { return Path.Combine(RootDir, "tradejournal.log"); } }
        // cross-session window-reopen handoff files
        public static string ReopenHintFile { get { return Path.Combine(RootDir, "reopen.hint"); } }
        public static string ReopenAckFile { get { return Path.Combine(RootDir, "reopen.ack"); } }

        /// <summary>
        /// Creates the journal root and, when settings are given, the screenshot folder they
        /// resolve to; CreateDirectory does nothing for folders that already exist.
        /// </summary>
        public static void EnsureDirs(JournalSettings settings)
        {
            Directory.CreateDirectory(RootDir);
            if (settings != null)
                Directory.CreateDirectory(settings.ResolvedScreenshotFolder);
        }

        // ---------------- trades ----------------

        public static List<TradeRecord> LoadTrades()
        {
            lock (fileLock)
            {
                try
                {
                    // A missing file is a normal first run and yields an empty list without a log
                    // entry.
                    if (!File.Exists(TradesFile))
                        return new List<TradeRecord>();
                    var ser = new XmlSerializer(typeof(List<TradeRecord>));
                    // FileShare.ReadWrite lets the file be opened for reading even while another
                    // handle has it open for writing.
                    using (var fs = new FileStream(TradesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (List<TradeRecord>)ser.Deserialize(fs) ?? new List<TradeRecord>();
                }
                catch (Exception ex)
                {
                    Log("LoadTrades failed: " + ex.Message);
                    // Trades, open positions and risk locks keep a .bad copy after a failed load,
                    // while settings and processed executions just fall back to defaults.
                    TryBackupCorrupt(TradesFile);
                    return new List<TradeRecord>();
                }
            }
        }

        // A corrupt file is preserved as a timestamped .bad copy, so the next save cannot
        // silently overwrite it. Called with the file lock held.
        private static void TryBackupCorrupt(string path)
        {
            // The timestamp has one-second resolution and overwrite is on, so two failures in the
            // same second keep only the later copy. Copy errors are ignored so the load can still
            // return its empty result.
            try { if (File.Exists(path)) File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bad", true); }
            catch { }
        }

        /// <summary>
        /// Save errors are logged and swallowed, so callers get no signal that the file was not
        /// written.
        /// </summary>
        public static void SaveTrades(List<TradeRecord> records)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    // Serializing into a .tmp file first means an exception during the write
                    // leaves the existing trades.xml untouched; only a complete file is swapped
                    // in.
                    var tmp = TradesFile + ".tmp";
                    var ser = new XmlSerializer(typeof(List<TradeRecord>));
                    // FileShare.None keeps other handles off the temporary file while it is being
                    // written.
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, records);
                    ReplaceFile(tmp, TradesFile);
                }
                catch (Exception ex)
                { Log("SaveTrades failed: " + ex.Message); }
            }
        }

        // ---------------- settings ----------------

        public static JournalSettings LoadSettings()
        {
            lock (fileLock)
            {
                try
                {
                    if (!File.Exists(SettingsFile))
                        return new JournalSettings();
                    var ser = new XmlSerializer(typeof(JournalSettings));
                    using (var fs = new FileStream(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (JournalSettings)ser.Deserialize(fs) ?? new JournalSettings();
                }
                catch (Exception ex)
                {
                    Log("LoadSettings failed: " + ex.Message);
                    // No .bad copy is made here, so the next SaveSettings replaces an unreadable
                    // settings file.
                    return new JournalSettings();
                }
            }
        }

        public static void SaveSettings(JournalSettings settings)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    var tmp = SettingsFile + ".tmp";
                    var ser = new XmlSerializer(typeof(JournalSettings));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, settings);
                    ReplaceFile(tmp, SettingsFile);
                }
                catch (Exception ex)
                { Log("SaveSettings failed: " + ex.Message); }
            }
        }

        // ---------------- processed executions (dedupe) ----------------

        public static List<ProcessedExecution> LoadProcessed()
        {
            lock (fileLock)
            {
                try
                {
                    // As with settings, an unreadable processed file is not backed up and is
                    // replaced by the next SaveProcessed.
                    if (!File.Exists(ProcessedFile))
                        return new List<ProcessedExecution>();
                    var ser = new XmlSerializer(typeof(List<ProcessedExecution>));
                    using (var fs = new FileStream(ProcessedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (List<ProcessedExecution>)ser.Deserialize(fs) ?? new List<ProcessedExecution>();
                }
                catch (Exception ex)
                {
                    Log("LoadProcessed failed: " + ex.Message);
                    return new List<ProcessedExecution>();
                }
            }
        }

        public static void SaveProcessed(List<ProcessedExecution> items)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    var tmp = ProcessedFile + ".tmp";
                    var ser = new XmlSerializer(typeof(List<ProcessedExecution>));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, items);
                    ReplaceFile(tmp, ProcessedFile);
                }
                catch (Exception ex)
                { Log("SaveProcessed failed: " + ex.Message); }
            }
        }

        // ---------------- open positions (crash/reattach persistence) ----------------

        public static List<OpenPositionState> LoadOpen()
        {
            lock (fileLock)
            {
                try
                {
                    if (!File.Exists(OpenFile))
                        return new List<OpenPositionState>();
                    var ser = new XmlSerializer(typeof(List<OpenPositionState>));
                    using (var fs = new FileStream(OpenFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (List<OpenPositionState>)ser.Deserialize(fs) ?? new List<OpenPositionState>();
                }
                catch (Exception ex)
                {
                    Log("LoadOpen failed: " + ex.Message);
                    TryBackupCorrupt(OpenFile);
                    return new List<OpenPositionState>();
                }
            }
        }

        public static void SaveOpen(List<OpenPositionState> items)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    var tmp = OpenFile + ".tmp";
                    var ser = new XmlSerializer(typeof(List<OpenPositionState>));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, items);
                    ReplaceFile(tmp, OpenFile);
                }
                catch (Exception ex)
                { Log("SaveOpen failed: " + ex.Message); }
            }
        }

        // ---------------- risk locks ----------------

        public static List<AccountLock> LoadLocks()
        {
            lock (fileLock)
            {
                try
                {
                    if (!File.Exists(LocksFile))
                        return new List<AccountLock>();
                    var ser = new XmlSerializer(typeof(List<AccountLock>));
                    using (var fs = new FileStream(LocksFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (List<AccountLock>)ser.Deserialize(fs) ?? new List<AccountLock>();
                }
                catch (Exception ex)
                {
                    Log("LoadLocks failed: " + ex.Message);
                    TryBackupCorrupt(LocksFile);
                    return new List<AccountLock>();
                }
            }
        }

        public static void SaveLocks(List<AccountLock> items)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    var tmp = LocksFile + ".tmp";
                    var ser = new XmlSerializer(typeof(List<AccountLock>));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, items);
                    ReplaceFile(tmp, LocksFile);
                }
                catch (Exception ex)
                { Log("SaveLocks failed: " + ex.Message); }
            }
        }

        // ------------------------------------------------------------------
        // Window-reopen cross-session handoff files.
        // WriteReopenHint: propose side -- clears any stale ack under the lock, then atomic
        // write. TakeReopenHint: show side -- read-then-delete under the lock and hand the
        // text to HandoffRules.ParseReopenHint. A stuck hint file is always consumed.
        // ------------------------------------------------------------------

        public static bool WriteReopenHint(ReopenHint hint)
        {
            // Returns false for a null hint or any failure, so the caller knows whether a handoff
            // was proposed.
            if (hint == null) return false;
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    // One handoff at a time: a pre-existing ack must not be mistaken for
                    // the new one's ack.
                    try { if (File.Exists(ReopenAckFile)) File.Delete(ReopenAckFile); }
                    catch (Exception ex) { Log("Could not clear the old reopen.ack: " + ex.Message); }
                    // A failure to clear the old ack is logged but does not stop the hint from
                    // being written.
                    var tmp = ReopenHintFile + ".tmp";
                    var ser = new XmlSerializer(typeof(ReopenHint));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        ser.Serialize(fs, hint);
                    ReplaceFile(tmp, ReopenHintFile);
                    // True is returned only after the hint file has been swapped into place.
                    return true;
                }
                catch (Exception ex)
                {
                    Log("WriteReopenHint failed: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The current local time and maxAge are passed with the raw text to
        /// HandoffRules.ParseReopenHint, which produces the result.
        /// </summary>
        public static HintReadResult TakeReopenHint(TimeSpan maxAge)
        {
            lock (fileLock)
            {
                try
                {
                    // With no hint file, a default HintReadResult is returned.
                    if (!File.Exists(ReopenHintFile))
                        return new HintReadResult();
                    string xml = File.ReadAllText(ReopenHintFile);
                    // Consume unconditionally so a leftover hint is never replayed later.
                    try { File.Delete(ReopenHintFile); } catch { }
                    // Deletion happens before parsing, so a hint that fails to parse is still
                    // removed.
                    return HandoffRules.ParseReopenHint(xml, DateTime.Now, maxAge);
                }
                catch (Exception ex)
                {
                    Log("TakeReopenHint failed: " + ex.Message);
                    // Any read error is reported as a Corrupt result instead of being thrown.
                    return new HintReadResult { Kind = HintReadKind.Corrupt };
                }
            }
        }

        public static void AppendReopenAck(Guid handoffId, Guid oldWindowId)
        {
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(RootDir);
                    // Each ack is one appended line; WriteReopenHint deletes the whole file when
                    // the next hint is proposed.
                    File.AppendAllText(ReopenAckFile, AckLine(handoffId, oldWindowId) + Environment.NewLine);
                }
                catch (Exception ex)
                { Log("AppendReopenAck failed: " + ex.Message); }
            }
        }

        // Lock-free read: the ack file is append-only and a whole-line match
        // tolerates a concurrently written partial line (it just fails to match).
        public static bool HasReopenAck(Guid handoffId, Guid oldWindowId)
        {
            // An empty handoff id never matches, so a default Guid is never reported as
            // acknowledged.
            if (handoffId == Guid.Empty) return false;
            try
            {
                if (!File.Exists(ReopenAckFile)) return false;
                string want = AckLine(handoffId, oldWindowId);
                // FileShare.Delete lets WriteReopenHint delete the ack file while a reader still
                // has it open.
                using (var fs = new FileStream(ReopenAckFile, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs))
                {
                    string line;
                    // Each line is trimmed and compared, ignoring case, with the expected pair of
                    // ids. Any error while reading counts as no ack.
                    while ((line = r.ReadLine()) != null)
                        if (string.Equals(line.Trim(), want, StringComparison.OrdinalIgnoreCase))
                            return true;
                }
            }
            catch { }
            return false;
        }

        private static string AckLine(Guid handoffId, Guid oldWindowId)
        {
            // The N format writes each Guid as 32 hex digits with no hyphens, so a line is two
            // such strings separated by one space.
            return handoffId.ToString("N") + " " + oldWindowId.ToString("N");
        }

        /// <summary>
        /// File.Replace needs an existing target, so a first save falls back to File.Move. The null
        /// argument keeps no backup, and true ignores metadata errors.
        /// </summary>
        private static void ReplaceFile(string tmp, string target)
        {
            if (File.Exists(target))
                File.Replace(tmp, target, null, true);
            else
                File.Move(tmp, target);
        }

        // ---------------- log ----------------

        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(RootDir);
                // Log takes no lock and is also called from inside the locked methods. Each entry
                // is stamped in local time to the millisecond.
                File.AppendAllText(LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
            }
            catch { /* never let logging break the strategy */ }
        }
    }
}
