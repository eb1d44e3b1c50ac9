namespace NinjaTrader.TradeJournal {
    public enum AccessState { Personal, Trial, Licensed, Locked }
    public interface ITrialStore {
        string Name { get; }
        string Read();
        bool Write(string record);
    }
}
