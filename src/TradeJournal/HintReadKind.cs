/*
 * Lists the five outcomes into which a hint read can be classified.
 */
namespace NinjaTrader.TradeJournal {
    public enum HintReadKind { None, Stale, Legacy, Corrupt, Valid }
}
