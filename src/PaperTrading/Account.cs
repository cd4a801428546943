using System;
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    /// <summary>
    /// A trading account: its stored balance and, in a snapshot, the figures of its positions.
    /// </summary>
    [Serializable]
    public sealed class Account : IEntity<Account>, IEquatable<Account>
    {
        public string Name { get; set; }
        public string Currency { get; set; }
        public MTPA_MCSymbolCurrency CurrencyCode { get; set; }
        public double Balance { get; set; }
        public double OpenPL { get; set; }
        public double Equity { get; set; }
        public double FreezeCapital { get; set; }
        public double VestedCapital { get; set; }

        public string ID { get { return Name; } }

        /// <summary>
        /// Neither frozen nor vested capital is free for new orders; a negative value is the
        /// shortfall a stop-out covers.
        /// </summary>
        public double FreeMargin { get { return Equity - FreezeCapital - VestedCapital; } }

        public bool Equals(Account other)
        {
            return !ReferenceEquals(other, null) && Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Account);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
}
