/*
 * Holds the engine's orders in a collection that is built with no processing context, so it
 * reports Changed inline through the simple strategy. OrderStateChanged stores or merges an order,
 * raises OnOrderState, and drops the order once it reaches a final state. The class also resumes
 * unfinished persisted orders through the host and relays order messages.
 */
using System;
using System.Linq;
using System.Threading;
using ATPluginInterfaceInterop;

namespace PaperTrading.Engine
{
    /// <summary>
    /// Holds order collection
    /// </summary>
    [Serializable]
    internal sealed class Orders : 
    	  CollectionItems<Order, OrderObject>
        , IOrders
        , IQueryProcessor
        , IOrderAcceptor
    {
        private readonly IBrokerHost m_host;
        public Orders(IBrokerHost mHost): base(null) {
            m_host = mHost;
        }

        /// <summary>
        /// The order of steps matters: the entry is stored or merged before OnOrderState fires, and
        /// the removal, which raises Changed again, comes after it.
        /// </summary>
        public void OrderStateChanged(OrderObject order) {
            _added_or_changed(order);
            m_OnOrderState(order.Item);
            if (order.Item.IsFinalState)
                _removed(order.Item);
        }

        public void Clear(String Account)
        {
            // Keys are copied first because entries are removed from the dictionary while the loop
            // walks them.
            String[] keys_to_remove = new String[m_entities.Count];
            m_entities.Keys.CopyTo(keys_to_remove, 0);
            foreach (String key_string in keys_to_remove)
            {
                OrderObject tmp_item = m_entities[key_string];
                if (tmp_item.Item.AccountName == Account)
                {
                    tmp_item.Dispose();
                    m_entities.Remove(key_string);
                }
            }
        }

        #region IQueryProcessor
        /// <summary>
        /// Asks the host to resume every persisted order that is not in a final state; nothing
        /// happens when there is no persistent data or order list.
        /// </summary>
        void IQueryProcessor.RequestUpdates() {
            if (m_host.PersistentData != null && m_host.PersistentData.Orders != null)
            {
                foreach (Order order in m_host.PersistentData.Orders.Where(order => !order.IsFinalState))
                    m_host.ResumeOrder(order.Symbol, order.AccountName, order.Info, order.OrderID);
            }
        }
        #endregion

        #region Orders methods
        public void OnOrderMessage(Int32 trader, String msg) {
            m_OnOrderMessage(trader, msg, MTPA_ErrorCodes.MTPAEC_OK);
        }

        public void OnCurrencyConverterNotAccepted() {
            // Reported with the broker-rejected code rather than OK.
            m_OnOrderMessage(-1, "Broker profile disconnected as currency conversion server cannot be accessed.", MTPA_ErrorCodes.MTPAEC_BROKER_ORDER_REJECTED);
        }

        /// <summary>
        /// Starts as an empty delegate, so invoking it needs no null check.
        /// </summary>
        private TOnOrderMessage m_OnOrderMessage = delegate { };
        public event TOnOrderMessage OnMessage {
            add { TOnOrderMessage _new, _old;
                do { _old = m_OnOrderMessage;
                    _new = _old + value;
                } while (Interlocked.CompareExchange(ref m_OnOrderMessage, _new, _old) != _old); }
            remove { TOnOrderMessage _new, _old;
                do { _old = m_OnOrderMessage;
                    _new = _old - value;
                } while (Interlocked.CompareExchange(ref m_OnOrderMessage, _new, _old) != _old); }
        }

        private TOnOrderState m_OnOrderState;
        public event TOnOrderState OnOrderState {
            add { TOnOrderState _new, _old;
                do { _old = m_OnOrderState;
                    _new = _old + value;
                } while (Interlocked.CompareExchange(ref m_OnOrderState, _new, _old) != _old); }
            remove { TOnOrderState _new, _old;
                do { _old = m_OnOrderState;
                    _new = _old - value;
                } while (Interlocked.CompareExchange(ref m_OnOrderState, _new, _old) != _old); }
        }

        /// <summary>
        /// Returns true as soon as one order of the given account is a market order.
        /// </summary>
        public Boolean ContainMarketOrder(String account_id)
        {
            lock (m_entities)
                foreach (var id in m_entities.Keys)
                {
                    var order = m_entities[id];
                    if (order.Item.AccountName == account_id && order.Item.IsMarket)
                        return true;
                }
            return false;
        }
        #endregion

    }
}
