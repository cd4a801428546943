using System;
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    /// <summary>
    /// An order with its state and fills as the host sees them.
    /// </summary>
    [Serializable]
    public sealed class Order : IEntity<Order>, IEquatable<Order>, IComparable<Order>, ICloneable
    {
        private readonly Instrument m_symbol;
        private readonly int m_orderId;
        private readonly string m_account;
        private MTPA_SOrder3 m_info;

        public Order(Instrument symbol, MTPA_SOrder3 info, int orderId, string account)
        {
            m_symbol = symbol;
            m_info = info;
            m_orderId = orderId;
            m_account = account;
        }

        public string ID { get { return m_orderId.ToString(); } }
        public int OrderID { get { return m_orderId; } }
        public Instrument Symbol { get { return m_symbol; } }
        public string AccountName { get { return m_account; } }

        /// <summary>
        /// A copy: the order changes only through Update.
        /// </summary>
        public MTPA_SOrder3 Info { get { return m_info; } }

        public MTPA_OrdrsStatus Status { get; set; }
        public string ErrMsg { get; set; }

        public int FilledContracts { get; set; }
        public double AvgFillPrice { get; set; }
        public int LastFilledContracts { get; set; }
        public double LastFillPrice { get; set; }

        /// <summary>
        /// Every fill, a partial one too, leaves the order in the filled state.
        /// </summary>
        public void SetFilled(int filled, double avgPrice, int lastFilled, double lastPrice)
        {
            FilledContracts = filled;
            AvgFillPrice = avgPrice;
            LastFilledContracts = lastFilled;
            LastFillPrice = lastPrice;
            Status = MTPA_OrdrsStatus.MTPA_FilledSts;
        }

        public void ResetLastFill()
        {
            LastFilledContracts = 0;
            LastFillPrice = 0;
        }

        public bool IsFilled { get { return FilledContracts > 0; } }

        public int RemainQty { get { return m_info.Quantity - FilledContracts; } }

        /// <summary>
        /// A filled order is final only with nothing remaining; a partly filled order that still
        /// works goes on filling.
        /// </summary>
        public bool IsFinalState
        {
            get
            {
                switch (Status)
                {
                    case MTPA_OrdrsStatus.MTPAOS_CANC_BROKER:
                    case MTPA_OrdrsStatus.MTPAOS_REJECTED:
                    case MTPA_OrdrsStatus.MTPAOS_PRTLY_FILLED:
                        return true;
                    case MTPA_OrdrsStatus.MTPA_FilledSts:
                        return RemainQty <= 0;
                    default:
                        return false;
                }
            }
        }

        public bool IsBuy { get { return m_info.Action == MTPA_OrdrActn.MTPA_OrdrActnBuy; } }

        public bool IsMarket { get { return m_info.Category == MTPA_OrdrCtgry.MTPA_MarketOrdr; } }

        /// <summary>
        /// The order's own price: the limit of a limit or stop-limit order, the stop of a stop
        /// order, none for a market order.
        /// </summary>
        public double Price
        {
            get
            {
                switch (m_info.Category)
                {
                    case MTPA_OrdrCtgry.MTPA_LimitOrdr:
                    case MTPA_OrdrCtgry.MTPA_StopLimitOrdr:
                        return m_info.LimitPrice;
                    case MTPA_OrdrCtgry.MTPA_StopOrdr:
                        return m_info.StopPrice;
                    default:
                        return 0;
                }
            }
        }

        public int FillDirection { get { return IsBuy ? 1 : -1; } }

        /// <summary>
        /// Copies only the flagged fields of the modification.
        /// </summary>
        public void Update(MTPA_SOrder3 order, MTPA_ModifiableOrderFields fFields)
        {
            if ((fFields & MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity) != 0)
                m_info.Quantity = order.Quantity;
            if ((fFields & MTPA_ModifiableOrderFields.MTPA_OrdrMF_LimitPrice) != 0)
                m_info.LimitPrice = order.LimitPrice;
            if ((fFields & MTPA_ModifiableOrderFields.MTPA_OrdrMF_StopPrice) != 0)
                m_info.StopPrice = order.StopPrice;
        }

        public bool Equals(Order other)
        {
            return !ReferenceEquals(other, null) && m_orderId == other.m_orderId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Order);
        }

        public override int GetHashCode()
        {
            return m_orderId;
        }

        public int CompareTo(Order other)
        {
            return m_orderId.CompareTo(other.m_orderId);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
