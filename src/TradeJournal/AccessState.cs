namespace NinjaTrader.TradeJournal {
    // What this add-on may do: Personal (an edition that needs no licence), Trial (the seven days
    // are not over), Licensed (a licence verified), Locked (neither).
    public enum AccessState { Personal, Trial, Licensed, Locked }
}
