/*
 * Serializable data shapes for the journal's XML files: processed execution keys, individual
 * fills, and the saved state of an open position with its entry and exit legs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Key and Time are stored as given; nothing here enforces that Key is unique.
    /// </summary>
    [Serializable]
    public class ProcessedExecution
    {
        public string Key { get; set; }
        public DateTime Time { get; set; }   // execution time
    }

    [Serializable]
    public class OpenLegState
    {
        public double Price { get; set; }
        public int Qty { get; set; }
        public DateTime Time { get; set; }   // time of the original fill
        public double Commission { get; set; }
        public string ExecId { get; set; }
        public string OrderName { get; set; }
    }

    [Serializable]
    public class TradeFill
    {
        public DateTime Time { get; set; }
        public bool IsBuy { get; set; }
        public int Qty { get; set; }
        public double Price { get; set; }
        public int PositionAfter { get; set; }
        public string OrderName { get; set; }
        public string ExecId { get; set; }
        /// <summary>
        /// Action is derived from IsBuy and excluded from the XML, so only IsBuy is stored.
        /// </summary>
        [XmlIgnore]
        public string Action { get { return IsBuy ? "Buy" : "Sell"; } }
    }

    [Serializable]
    public class OpenPositionState
    {
        /// <summary>
        /// Both leg lists start empty, so a newly built state can take legs without null checks.
        /// </summary>
        public OpenPositionState()
        {
            Entries = new List<OpenLegState>();
            Exits = new List<OpenLegState>();
        }

        public string Key { get; set; }               // account|instrument
        public string AccountName { get; set; }
        public bool AccountIsLive { get; set; }
        public string InstrumentFullName { get; set; }
        public string MasterInstrumentName { get; set; }  // e.g. "GC"
        public double TickSize { get; set; }
        public double PointValue { get; set; }
        public bool IsLong { get; set; }
        public int OpenQty { get; set; }
        public DateTime EntryTime { get; set; }
        public bool EntryApproximate { get; set; }
        public double InitialStop { get; set; }
        public bool HasInitialStop { get; set; }
        public DateTime SavedAt { get; set; }         // last checkpoint time
        public List<OpenLegState> Entries { get; set; }
        public List<OpenLegState> Exits { get; set; }
    }
}
