/*
 * Two ITrialStore implementations keep the trial record: one as the string value "trial" under a
 * subkey of the current user's registry hive, one as a UTF-8 file. Both swallow every exception,
 * so Read returns null and Write returns false. To the trial logic, a failing store therefore
 * looks empty or unwritten.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

// The trial's stores: one in the current user's registry and one in a file.
namespace NinjaTrader.TradeJournal
{
    public sealed class RegistryTrialStore : ITrialStore
    {
        private readonly string _subKey;

        public RegistryTrialStore(string subKey) { _subKey = subKey; }
        public string Name { get { return @"HKCU\" + _subKey; } }

        public string Read()
        {
            try
            {
                // A missing subkey gives null, and so does a value that isn't a string.
                using (var key = Registry.CurrentUser.OpenSubKey(_subKey))
                    return key == null ? null : key.GetValue("trial") as string;
            }
            catch { return null; }
        }

        public bool Write(string record)
        {
            try
            {
                // CreateSubKey opens the key, or creates it when it is absent.
                using (var key = Registry.CurrentUser.CreateSubKey(_subKey))
                    key.SetValue("trial", record);
                return true;
            }
            catch { return false; }
        }
    }

    public sealed class FileTrialStore : ITrialStore
    {
        private readonly string _path;

        public FileTrialStore(string path) { _path = path; }
        public string Name { get { return _path; } }

        public string Read()
        {
            // Trim drops a trailing newline an edit may add, so the record still compares equal to
            // a freshly built one.
            try { return File.Exists(_path) ? File.ReadAllText(_path, Encoding.UTF8).Trim() : null; }
            catch { return null; }
        }
	
        public bool Write(string record)
        {
            try
            {
                // Missing folders are created first. The file is written with no byte order mark.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, record, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }
    }
}
