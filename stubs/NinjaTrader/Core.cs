// STAND-IN for NinjaTrader 8's NinjaTrader.Core and NinjaTrader.NinjaScript: the user data
// folder, dispatchers, sound, the log and the add-on base class. NinjaTrader is the host and
// cannot be had here; this holds only the members Trade Journal calls. It is not NinjaTrader's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Cbi;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        private static string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

        /// <summary>The user's NinjaTrader 8 folder; the host may point it elsewhere.</summary>
        public static string UserDataDir
        {
            get { return userDataDir; }
            set { userDataDir = value; }
        }

        public static Dispatcher RandomDispatcher
        {
            get { return Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher; }
        }

        public static IEnumerable<Window> AllWindows
        {
            get { return Application.Current != null ? Application.Current.Windows.Cast<Window>().ToList() : new List<Window>(); }
        }

        public static void PlaySound(string path)
        {
            new SoundPlayer(path).Play();
        }
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>NinjaTrader's floating-point helpers live here. The add-on names the namespace
    /// but calls none of them.</summary>
    public static class Extensions
    {
    }
}

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// NinjaTrader's State enum also has Active, DataLoaded, Historical, Realtime and more; this
    /// stub keeps only the three the add-on uses.
    /// </summary>
    public enum State { SetDefaults, Configure, Terminated }

    public static class NinjaScript
    {
        /// <summary>NinjaTrader's log; here, standard error.</summary>
        public static void Log(string message, LogLevel level)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    public abstract class AddOnBase
    {
        public State State { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}
