using System;
using System.Collections.Generic;
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    /// <summary>
    /// An account's market position in one symbol, with its P/L and the capital it holds.
    /// </summary>
    [Serializable]
    public sealed class Position : IEntity<Position>, IEquatable<Position>
    {
        private readonly Instrument m_symbol;
        private readonly string m_account;
        /// <summary>
        /// Orders placed to close this position that have not reached their final state yet.
        /// </summary>
        private readonly List<int> m_close_orders = new List<int>();

        public Position(Instrument symbol, string account)
        {
            m_symbol = symbol;
            m_account = account;
        }

        public static string MakeID(string account, string symbolId)
        {
            return account + "@" + symbolId;
        }

        public string ID { get { return MakeID(m_account, m_symbol.ID); } }
        public Instrument Symbol { get { return m_symbol; } }
        public string AccountName { get { return m_account; } }

        /// <summary>
        /// Signed market position: positive long, negative short.
        /// </summary>
        public int MP { get; set; }
        public double AvgPrice { get; set; }
        public double OpenPL { get; set; }
        public double RealizedPL { get; set; }
        public double FreezeCapital { get; set; }
        public double VestedCapital { get; set; }
        public double LastCalcPrice { get; set; }

        public int Contracts { get { return Math.Abs(MP); } }
        public bool IsFlat { get { return MP == 0; } }
        public bool IsLong { get { return MP > 0; } }
        public MTPA_MCSymbolCurrency SymbolCurrencyCode { get { return m_symbol.Info.SymbolCurrency; } }

        /// <summary>
        /// A position that holds margin, the kind a stop-out cuts.
        /// </summary>
        public bool IsMarginal { get { return FreezeCapital > 0; } }

        public void AddClosePosition(int orderId)
        {
            m_close_orders.Add(orderId);
        }

        public bool ContainCPOrders()
        {
            return m_close_orders.Count > 0;
        }

        public void OnFilledOrder(int orderId)
        {
            m_close_orders.Remove(orderId);
        }

        /// <summary>
        /// A market day order for the whole position on the opposite side.
        /// </summary>
        public MTPA_SOrder3 ClosePositionOrder
        {
            get
            {
                return new MTPA_SOrder3
                {
                    Action = IsLong ? MTPA_OrdrActn.MTPA_OrdrActnSell : MTPA_OrdrActn.MTPA_OrdrActnBuy,
                    Category = MTPA_OrdrCtgry.MTPA_MarketOrdr,
                    Type = MTPA_OrdrType.MTPAOT_Market,
                    TIFType = MTPA_OrdrTimeInForce.MTPA_Day,
                    Quantity = Contracts
                };
            }
        }

        public bool Equals(Position other)
        {
            return !ReferenceEquals(other, null) && ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Position);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
    }
}
