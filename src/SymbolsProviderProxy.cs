/*
 * Bridges an ISymbolsProvider to plugin-side tick events. Subscribe parses the symbol string into
 * an Instrument, catches its symbol object and attaches handlers that forward each trade, ask and
 * bid tick as name, price and volume through this proxy's own events. Unsubscribe detaches them
 * and releases the instrument, and UnsubscribeAll hands release of everything to the provider.
 */
using System;
using PaperTrading.Plugin;

namespace PaperTrading.Engine
{
    [Serializable()]
    internal class SymbolsProviderProxy : ISymbolsProviderProxy
    {
        private readonly ISymbolsProvider Provider;
        /// <summary>
        /// Holds only the object from the latest Subscribe call.
        /// </summary>
        private ISymbolObject Symbol;

        public SymbolsProviderProxy(ISymbolsProvider _Provider)
        {
            Provider = _Provider;
        }

        #region ISymbolsProxy Members

        public void Subscribe(string symbol)
        {
            var s = new Instrument(SymbolInfo.asStruct(symbol));
            Symbol = Provider.Catch(s);
            Symbol.SymbolName = symbol;
            // Handlers are added on every call, so subscribing twice to one symbol forwards each
            // tick twice.
            Symbol.OnTrade += symbolObject_OnTrade;
            Symbol.OnAsk += symbolObject_OnAsk;
            Symbol.OnBid += symbolObject_OnBid;
        }

        void symbolObject_OnTrade(string BrokerSymbolName, RTTick<double> tick)
        {
            OnTrade(BrokerSymbolName, tick.Price, tick.Volume);
        }

        void symbolObject_OnAsk(string BrokerSymbolName, RTTick<double> tick)
        {
            OnAsk(BrokerSymbolName, tick.Price, tick.Volume);
        }

        void symbolObject_OnBid(string BrokerSymbolName, RTTick<double> tick)
        {
            OnBid(BrokerSymbolName, tick.Price, tick.Volume);
        }

        /// <summary>
        /// Detaches one set of the handlers attached in Subscribe, so a symbol that orders or
        /// positions still hold no longer reports to the host, then releases one reference through
        /// the provider. Get's own reference is released with it.
        /// </summary>
        public void Unsubscribe(string symbol)
        {
            var s = new Instrument(SymbolInfo.asStruct(symbol));
            ISymbolObject subscribed = Provider.Get(s);
            subscribed.OnTrade -= symbolObject_OnTrade;
            subscribed.OnAsk -= symbolObject_OnAsk;
            subscribed.OnBid -= symbolObject_OnBid;
            Provider.Release(s);
            Provider.Release(s);
        }

        /// <summary>
        /// Initialised with an empty delegate so raising the event with no subscribers does not
        /// throw.
        /// </summary>
        public event RTTick OnTrade = delegate { };

        public event RTTick OnAsk = delegate { };

        public event RTTick OnBid = delegate { };

        /// <summary>
        /// With Symbols as the provider, this disposes every cached symbol regardless of reference
        /// counts.
        /// </summary>
        public void UnsubscribeAll()
        {
            Provider.ReleaseAllInstruments();
        }

        #endregion ISymbolsProxy Members
    }
}
