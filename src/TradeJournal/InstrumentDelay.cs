using System;
using System.ComponentModel;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// A delay in seconds for one instrument. The symbol is stored trimmed and upper-case,
    /// the delay is kept between 0 and 3600 seconds.
    /// </summary>
    [Serializable]
    public class InstrumentDelay : INotifyPropertyChanged
    {
        private string instrument = string.Empty;
        private int    seconds    = 60;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Instrument
        {
            get { return instrument; }
            set
            {
                // Null is stored as empty, so Instrument never returns null.
                instrument = (value ?? string.Empty).Trim().ToUpperInvariant();
                OnPropertyChanged("Instrument");
            }
        }

        public int Seconds
        {
            get { return seconds; }
            set
            {
                // Out-of-range values are clamped, not rejected: 5000 becomes 3600 and -10 becomes
                // 0.
                seconds = Math.Max(0, Math.Min(3600, value));
                OnPropertyChanged("Seconds");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps a handler removed on another thread between the check and the
            // call from causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
