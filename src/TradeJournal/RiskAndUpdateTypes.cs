/*
 * Declares the risk account scopes and update check outcomes, plus string constants naming risk
 * reasons.
 */
using NinjaTrader.Cbi;

namespace NinjaTrader.TradeJournal {
    public enum RiskAccountScope { All, LiveOnly, Chosen }
    public enum UpdateOutcome { Available, Latest, Failed }
    /// <summary>
    /// Reasons are plain strings, so code matching one must use these exact spellings.
    /// </summary>
    public static class RiskReason { public const string DailyProfit = "DailyProfit"; public const string DailyLoss = "DailyLoss"; public const string GiveBack = "GiveBack"; public const string ConsecutiveLosses = "ConsecutiveLosses"; public const string Manual = "Manual"; }
}
