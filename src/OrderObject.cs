/*
 * Tracks one order's fills as quantity and price pairs and keeps the wrapped Order's filled totals
 * and status in step with them. Filled applies an offered quantity after asking the margin checker
 * how much fits. Cancel and Reject set the closing status, and Merge lets the owning collection
 * swap in a newer Order with the same ID.
 */
using System;
using System.Collections.Generic;
using ATPluginInterfaceInterop;
using System.Linq;
using System.Diagnostics;

namespace PaperTrading.Engine
{
    [Serializable]
    internal sealed class OrderObject : IEntityAccessor<Order>, IDisposable, ICloneable
    {
        private Order m_item;
        private readonly List<KeyValuePair<int, double>> m_fills;
        private IMarginChecker m_margin;

        public OrderObject(int id, Instrument instrument, string accountId, MTPA_SOrder3 order, IMarginChecker marginChecker)
        {
            m_fills = new List<KeyValuePair<int, double>>();
            m_item = new Order(instrument, order, id, accountId);
            m_margin = marginChecker;
        }

        public OrderObject(Order mItem, IMarginChecker marginChecker)
        {
            m_item = mItem;
            m_fills = new List<KeyValuePair<int, double>>();
            m_margin = marginChecker;
        }

        /// <summary>
        /// Used by Clone, which passes a copy of the fill list so that later fills on the clone
        /// leave this one's list alone; the margin checker is shared.
        /// </summary>
        private OrderObject(Order mItem, List<KeyValuePair<int, double>> _fills, IMarginChecker marginChecker)
        {
            m_item = mItem;
            m_fills = _fills;
            m_margin = marginChecker;
        }

        #region Disposable
        private volatile bool disposed;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
        }
        #endregion

        #region ICloneable
        public object Clone()
        {
            return new OrderObject((Order)m_item.Clone(), new List<KeyValuePair<int,double>>(m_fills), m_margin);
        }
        #endregion

        public Order Item { get { return m_item; } }

        public void Merge(Order _other) {
            Trace.Assert(m_item.ID == _other.ID);
            m_item = _other;
        }

        #region Methods
        public void Cancel() {
            m_item.Status = MTPA_OrdrsStatus.MTPAOS_CANC_BROKER;
            // When fills exist, the filled totals are written and the status becomes partially
            // filled instead of cancelled.
            if (m_fills.Count > 0) {
                m_item.SetFilled(FilledContracts, AvgFillPrice, 0, 0);
                m_item.Status = MTPA_OrdrsStatus.MTPAOS_PRTLY_FILLED;
            }
        }

        public void Reject(String msg) {
            m_item.Status = MTPA_OrdrsStatus.MTPAOS_REJECTED;
            m_item.ErrMsg = msg;
            // Same rule as Cancel: an order with fills ends partially filled, and ErrMsg stays
            // set.
            if (m_fills.Count > 0) {
                m_item.SetFilled(FilledContracts, AvgFillPrice, 0, 0);
                m_item.Status = MTPA_OrdrsStatus.MTPAOS_PRTLY_FILLED;
            }
        }

        public void Submitted() {
            m_item.Status = MTPA_OrdrsStatus.MTPAOS_SUBMITTED;
        }
        #endregion

        #region dependent props

        int FilledContracts { get {
            return m_fills.Sum(_1 => _1.Key);
        } }

        /// <summary>
        /// Volume-weighted average: fills of 2 at 10.0 and 3 at 20.0 give (20 + 60) / 5 = 16.0; it
        /// is zero when nothing is filled.
        /// </summary>
        double AvgFillPrice { get {
            if (FilledContracts <= 0)
                return 0;
            return m_fills.Sum(_1 => _1.Key * _1.Value) / FilledContracts;
        } }
        #endregion dependent props

        public int OrderID { get { return Item.OrderID; } }

        public bool CanModify { get { return !Item.IsFinalState && !Item.IsFilled; } }

        /// <summary>
        /// _contracts is the quantity on offer and is reduced by what this order takes, leaving the
        /// rest for the caller.
        /// </summary>
        public void Filled(ref int _contracts, double _price)
        {
            var q = FilledContracts;
            // Caps the fill at the unfilled part of the order quantity; when nothing is left,
            // available is zero or below, and neither the fill nor the margin check happens.
            var available = Math.Min(_contracts, Item.Info.Quantity - q);
            var expected = available;
            var mch_refused = false;
            if (available > 0)
            {
                int num_fitted;
                if (m_margin.CheckMarginForFill(_price, this, out num_fitted) && num_fitted > 0)
                {
                    expected = Math.Min(expected, num_fitted);
                    // A partial refusal is flagged when fewer contracts fit than the order still
                    // needs. Example: quantity 10 with 4 filled and 8 offered gives available 6;
                    // if 3 fit, 3 fill and _contracts drops to 5.
                    mch_refused = num_fitted < Item.RemainQty;
                }
                else
                {
                    expected = 0;
                    mch_refused = true;
                }
            }
            if (expected > 0)
            {
                _contracts -= expected;
                m_fills.Add(new KeyValuePair<int, double>(expected, _price));
                // Passes the new totals plus this fill's own quantity and price.
                m_item.SetFilled(FilledContracts, AvgFillPrice, expected, _price);
                m_margin.OrderStateChanged(this);
            }
            String msg;
            // After a refusal the whole order is rechecked; if that fails, an order with fills is
            // left partially filled with a message, and one without fills is rejected.
            if (mch_refused && !m_margin.CheckMarginForOrder(this, out msg))
            {
                if (m_item.FilledContracts > 0)
                {
				    m_item.Status = MTPA_OrdrsStatus.MTPAOS_PRTLY_FILLED;
                    m_margin.OrderMessage(this, msg);
                }
                else
                    m_margin.RejectOrder(this, msg);
            }
            return;
        }
    }
}
