/*
 * Small data holders: a serializable record of a locked account with its reason, detail, lock time
 * and expiry; an immutable reason and detail pair; and mutable counters for a realized result,
 * trades, wins, losses and a consecutive-loss streak.
 */
using System;

namespace NinjaTrader.TradeJournal
{
    [Serializable]
    public class AccountLock
    {
        public string AccountName { get; set; }

        public string Reason { get; set; }

        public string Detail { get; set; }

        public DateTime LockedAt { get; set; }

        public DateTime ExpiresAt { get; set; }
    }

    public sealed class RiskDecision
    {
        public readonly string Reason;
        public readonly string Detail;

        public RiskDecision(string reason, string detail)
        {
            this.Reason = reason;
            this.Detail = detail;
        }
    }

    public sealed class SessionTally
    {
        public double Realized;
        public int Trades;
        public int Wins;
        public int Losses;
        public int ConsecutiveLosses;
    }
}
