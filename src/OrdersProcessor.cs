using System;
using System.Collections.Generic;

using System.Threading;
using System.Linq;
using ATPluginInterfaceInterop;
using PowerLanguage;
using PowerLanguage.PublicFunctions;


using System.Diagnostics;

using IxteTo.ActiveObject;

namespace PaperTrading.Engine
{
	/// <summary>
	/// Each instance locks on itself to guard its two routing tables, while the static order-ID
	/// counter below is shared by every instance, so all of them draw IDs from one sequence.
	/// </summary>
	[Serializable]
    internal sealed class OrdersProcessor : IDisposable
	{
        /// <summary>
        /// Broker host that supplies accounts, positions, symbols, margin data, the currency
        /// converter, the host channel and the acceptor that receives order state changes.
        /// </summary>
        readonly IBrokerHost m_host;
        /// <summary>
        /// Emulates a communication delay before modify, cancel and non-native placement work runs.
        /// </summary>
        readonly DelayEmulator m_DelayEmulator;
		/// <summary>
		/// Routes modify and cancel calls by order ID to the processor of the order's symbol; an
		/// entry is written after placement and removed asynchronously once the order reaches a
		/// final state.
		/// </summary>
		readonly Dictionary<int, PerSymbolOrderProcessor> m_ProcessorByOrderID = new Dictionary<int, PerSymbolOrderProcessor>();

        /// <summary>
        /// Queue for placement, modify and cancel work; StopAsyncChannel sets it to null and
        /// Connect builds a new one, so posting work after Stop needs Connect first.
        /// </summary>
        ActiveObject m_Channel;
        /// <summary>
        /// Chooses the channel type both in the constructor and in Connect: true gives an
        /// ActiveObjectStub, false gives a channel on its own thread.
        /// </summary>
        bool m_useSyncOrderPlacement;

		public OrdersProcessor(IBrokerHost mHost, bool useSyncOrderPlacement)
		{
            m_useSyncOrderPlacement = useSyncOrderPlacement;
            m_host = mHost;
            m_DelayEmulator = new DelayEmulator(mHost);
            if (m_useSyncOrderPlacement)
                m_Channel = new ActiveObjectStub();
            else
                m_Channel = new ActiveObjectOnThread(true);
            
		}

        /// <summary>
        /// Read by RemoveOrderProcessorByIDImpl on a pool thread, hence volatile; once set, pending
        /// removals leave the routing table alone.
        /// </summary>
        volatile bool disposed = false;
        public void Dispose()
        {
            // Second and later calls return at once.
            if (disposed)
                return;
            disposed = true;

            // Only the channel is stopped here; per-symbol processors are disposed by Disconnect.
            StopAsyncChannel();
        }

        /// <summary>
        /// Drains and shuts down the channel: the empty DoSync call returns only after the channel
        /// has run it, and then the channel is stopped, disposed and cleared. A null or inactive
        /// channel is left as it is.
        /// </summary>
        void StopAsyncChannel() 
        {
            //if changel really exist
            if (m_Channel != null && m_Channel.IsActive)
            {
                //implement sync processing for all messages InChannel
                m_Channel.DoSync(delegate { });
                m_Channel.Stop();
                m_Channel.Dispose();
                // Clearing the field is what lets Connect build a fresh channel later.
                m_Channel = null;
            }
        }

        /// <summary>
        /// Signature of RemoveOrderProcessorByIDImpl, held as a delegate so it can be started with
        /// BeginInvoke.
        /// </summary>
        internal delegate void TAsyncProcessorRemover(int id);

        /// <summary>
        /// Drops the account's orders on the position's side that now fail the margin check in the
        /// symbol's processor; when no processor exists yet for the symbol, nothing happens.
        /// </summary>
        public void RejectEntries(Account account, Position position) 
        {
            // The supplemented symbol gives the ID under which the processor was stored.
            Instrument symbol = supplementSymbolInfo(position.Symbol);

            PerSymbolOrderProcessor processor;
            if (m_ProcessorBySymbol.TryGetValue(symbol.ID, out processor))
                processor.RejectEntries(account.ID, position.IsLong);
        }

        /// <summary>
        /// Places an order on the caller's thread, with no channel and no delay, holding the
        /// routing lock for the whole step; unlike PlaceOrder it returns no ID.
        /// </summary>
        public void PlaceOrderSync(
			Instrument symbol,
			String accountId, MTPA_SOrder3 order)
		{

			// An unknown time in force is treated as a day order.
			if (order.TIFType == MTPA_OrdrTimeInForce.MTPA_UnknwonTIF)
				order.TIFType = MTPA_OrdrTimeInForce.MTPA_Day;

            // Without an account ID the host's first account is used; with no accounts the empty
            // ID stays, and the per-symbol processor then rejects the order as an invalid account.
            if(String.IsNullOrEmpty(accountId) && m_host.Accounts.Items.Length > 0 )
            {
                accountId = m_host.Accounts.Items[0].ID;
            }



			// The ID is drawn before any validation, so a rejected order still uses one up.
			int _id = getOrderID();

			symbol = supplementSymbolInfo(symbol);
			
			PerSymbolOrderProcessor processor;


				// The same lock guards both routing tables, which the channel jobs and
				// RemoveOrderProcessorByIDImpl also change.
				lock (this)
				{
					if (!m_ProcessorBySymbol.TryGetValue(symbol.ID, out processor)) 
					{
						processor = new PerSymbolOrderProcessor(m_host, symbol, this);
						m_ProcessorBySymbol.Add(symbol.ID, processor);
					}

					// The processor is created before this check because RejectOrder needs one to
					// report the rejection through.
					if (!isSymbolCorrect(symbol))
					{
						OrderObject new_order = new OrderObject(_id, symbol, accountId, order, processor);
						processor.RejectOrder(new_order, Resource.RejectInvalidSymbol1 + symbol + Resource.RejectInvalidSymbol2);
						return;
					}
					processor.PlaceOrder(accountId, _id, order );
					// Written after the per-symbol PlaceOrder returns, so later modify and cancel
					// calls find the processor by ID; an order stopped by the symbol check above
					// never gets an entry.
					m_ProcessorByOrderID[_id] = processor;
				}
		}
        /// <summary>
        /// Last issued order ID; static, so every OrdersProcessor instance draws from one sequence
        /// that starts at 1.
        /// </summary>
        private static int s_id = 0;
        /// <summary>
        /// Hands out IDs by atomic increment; when the counter wraps round to -1 that value is
        /// skipped by drawing again, so -1 is never returned.
        /// </summary>
        private static int IDGenerator
        {
            get 
            {
                int rval = Interlocked.Increment(ref s_id);
                return rval == -1 ?IDGenerator : rval;
            }
        }
        private int getOrderID()
        {
            return IDGenerator;
        }

        /// <summary>
        /// Re-enters an order under the ID it already has: the shared counter is raised to that ID,
        /// and placement runs on the channel with no delay and without the time-in-force or account
        /// defaults that PlaceOrder applies. The given ID is returned unchanged.
        /// </summary>
        public int ResumeOrder(
                  Instrument symbol,
                  String accountId, MTPA_SOrder3 order, int _id)
        {
            symbol = supplementSymbolInfo(symbol);
            SetOrderID(_id);
            m_Channel.DoAsync(
            delegate
            {
                PerSymbolOrderProcessor processor;

                lock (this)
                {
                    if (!m_ProcessorBySymbol.TryGetValue(symbol.ID, out processor))
                    {
                        processor = new PerSymbolOrderProcessor(m_host, symbol, this);
                        m_ProcessorBySymbol.Add(symbol.ID, processor);
                    }

                    // Unlike PlaceOrderSync, the rejection text on this path names the data feed
                    // and the symbol name.
                    if (isSymbolCorrect(symbol))
                    {
                        processor.PlaceOrder(accountId, _id, order);
                        m_ProcessorByOrderID[_id] = processor;
                    }
                    else
                        processor.RejectOrder(new OrderObject(_id, symbol, accountId, order, processor),
                            Resource.RejectInvalidSymbol1 + m_host.SymbolsProvider.DataFeed + ":" + symbol.Info.SymbolName + Resource.RejectInvalidSymbol2);
                }
            });
            return _id;
        }

        /// <summary>
        /// Raises the shared counter to _id when it is lower, leaving it unchanged otherwise.
        /// Example: with the counter at 10, resuming ID 25 sets it to 25, so the next new order
        /// gets 26.
        /// </summary>
        private void SetOrderID(int _id)
        {
            if (s_id < _id)
                Interlocked.Exchange(ref s_id,_id);
        }


        /// <summary>
        /// Main placement path: the ID is drawn and returned at once, while routing, validation and
        /// placement run later on the channel, so the caller learns of a rejection only through the
        /// acceptor. bNative skips the emulated delay.
        /// </summary>
        public int PlaceOrder(
            Instrument symbol,
            String accountId, MTPA_SOrder3 order, bool bNative)
        {

            if (order.TIFType == MTPA_OrdrTimeInForce.MTPA_UnknwonTIF)
                order.TIFType = MTPA_OrdrTimeInForce.MTPA_Day;

            if (String.IsNullOrEmpty(accountId) && m_host.Accounts.Items.Length > 0)
            {
                accountId = m_host.Accounts.Items[0].ID;
            }


            int _id = getOrderID();

            // The symbol is completed on the caller's thread, so the channel job works with the
            // provider's full symbol record.
            symbol = supplementSymbolInfo(symbol);

            m_Channel.DoAsync(
            delegate
            {
                PerSymbolOrderProcessor processor;

                lock (this)
                {
                    // The delay runs inside the lock, so other routing work on this processor
                    // waits for it as well.
                    if (!bNative)
                        m_DelayEmulator.MakeCommunicationDelay();

                    if (!m_ProcessorBySymbol.TryGetValue(symbol.ID, out processor))
                    {
                        processor = new PerSymbolOrderProcessor(m_host, symbol, this);
                        m_ProcessorBySymbol.Add(symbol.ID, processor);
                    }

                    if (!isSymbolCorrect(symbol))
                    {
                        OrderObject new_order = new OrderObject(_id, symbol, accountId, order, processor);
                        // The rejection text puts the data feed and the symbol name, joined by a
                        // colon, between the two resource parts.
                        String symbol_name = m_host.SymbolsProvider.DataFeed + ":" + symbol.Info.SymbolName;
                        processor.RejectOrder(new_order, Resource.RejectInvalidSymbol1 + symbol_name + Resource.RejectInvalidSymbol2);
                        return;
                    }

                    processor.PlaceOrder(accountId, _id, order);
                    m_ProcessorByOrderID[_id] = processor;
                }
            });
            // The ID is returned before the channel job has run, so the order may not yet be in
            // any table.
            return _id;
        }

        /// <summary>
        /// Modification is posted to the channel behind the emulated delay and routed by order ID.
        /// </summary>
        public void ModifyOrder(int id, MTPA_SOrder3 order, MTPA_ModifiableOrderFields fFields)
		{
            m_Channel.DoAsync(
            delegate
            {
                m_DelayEmulator.MakeCommunicationDelay();
                lock (this)
                {
                    // An unknown or already ended id changes nothing.
                    PerSymbolOrderProcessor processor;
                    if (m_ProcessorByOrderID.TryGetValue(id, out processor))
                        processor.ModifyOrder(id, order, fFields);
                }
            }
            );
		}

        /// <summary>
        /// Created on first use and cached, so each removal reuses one delegate.
        /// </summary>
        internal TAsyncProcessorRemover asyncRemover;
        internal TAsyncProcessorRemover AsyncRemover(){
            return asyncRemover ?? (asyncRemover = new TAsyncProcessorRemover(this.RemoveOrderProcessorByIDImpl));
        }


      /// <summary>
      /// Called by PerSymbolOrderProcessor.OrderStateChanged for orders in a final state;
      /// BeginInvoke runs the removal on another thread, so the caller does not wait for the
      /// routing lock.
      /// </summary>
      public void RemoveOrderProcessorByID(int id)
        {
            AsyncRemover().BeginInvoke(id, null, null);
        }

        private void RemoveOrderProcessorByIDImpl(int id)
        {
            // After Dispose the removal is skipped.
            if(disposed)
                return;
            lock (this)
                m_ProcessorByOrderID.Remove(id);
        }

        /// <summary>
        /// Completes partly filled limit and market orders for every symbol while holding the
        /// routing lock.
        /// </summary>
        public void CompletePartialFilledOrders()
        {
            lock (this)
                foreach (KeyValuePair<string, PerSymbolOrderProcessor> p in m_ProcessorBySymbol)
                    p.Value.CompletePartialFilledOrders();
        }

		/// <summary>
		/// Cancellation is posted to the channel behind the emulated delay; the indexer throws
		/// KeyNotFoundException for an ID that is not routed, whether finished, rejected or never
		/// placed, and the catch turns that into no action.
		/// </summary>
		public void CancelOrder(int id)
		{
            m_Channel.DoAsync(
            delegate
			{
                try
                {
                    m_DelayEmulator.MakeCommunicationDelay();
                    lock (this)
                    {
                        m_ProcessorByOrderID[id].CancelOrder(id);
                    }
                }
                catch (KeyNotFoundException) { /*не знаем какой ордер откланять*/ }
			});
		}

        /// <summary>
        /// Stops the channel without marking the object disposed, so Connect can build a new
        /// channel afterwards.
        /// </summary>
        public void Stop() 
        {
            StopAsyncChannel();
        }

        /// <summary>
        /// Disposes every per-symbol processor, which unsubscribes it from its symbol's ticks, and
        /// empties both routing tables; orders still active there are dropped without a state
        /// change being reported.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                foreach (KeyValuePair<string, PerSymbolOrderProcessor> p in m_ProcessorBySymbol)
                    p.Value.Dispose();
                m_ProcessorByOrderID.Clear();
                m_ProcessorBySymbol.Clear();
            }
        }

        /// <summary>
        /// класс который обрабатывает все ордера по одному символу
        /// </summary>
        internal sealed class PerSymbolOrderProcessor : IDisposable,IOrderAcceptor,IMarginChecker
        {
            #region DOMs
            /// <summary>
            /// One side of market depth: volume per price, sorted by the comparer given at
            /// construction, so Best is the first entry in that order.
            /// </summary>
            internal sealed class DOM : IDom
            {
                private readonly IComparer<Price> m_comparer;
                public DOM(IComparer<Price> mComparer)
                {
                    m_comparer = mComparer;
                    // The book starts empty and each Update replaces it as a whole.
                    m_levels = new SortedDictionary<Price, int>(m_comparer);
                }

                public IComparer<Price> Comparer
                {
                    get { return m_comparer; }
                }

                public int Count { get { return m_levels.Count; } }
                public List<RTTick<Price>> ToList()
                {
                    // Snapshot of all levels in comparer order.
                    return (from _1 in m_levels select new RTTick<Price>(_1.Key, _1.Value)).ToList();
                }

                SortedDictionary<Price, int> m_levels;

                /// <summary>
                /// Replaces the book with the given batch and reports the change per price:
                /// increments for new prices or prices with more volume, decrements for prices with
                /// less volume and for old prices missing from the batch, which count as fully
                /// removed. Example: book {100:5, 101:3} and batch [100:8, 102:2] give increments
                /// [100:3, 102:2] and decrements [101:3], and the book becomes {100:8, 102:2}.
                /// </summary>
                public void Update(IEnumerable<RTTick<Price>> _new_levels, out List<RTTick<Price>> _increments, out List<RTTick<Price>> _decrements)
                {

                    List<RTTick<Price>> _inc = new List<RTTick<Price>>(), _dec = new List<RTTick<Price>>();
                    SortedDictionary<Price, int> new_levels = new SortedDictionary<Price, int>(m_comparer);
                    int new_volume;
                    foreach (RTTick<Price> new_level in _new_levels) 
                    {
                        if (new_levels.TryGetValue(new_level.Price, out new_volume) || m_levels.TryGetValue(new_level.Price, out new_volume))
                        {
                            if (new_level.Volume > new_volume)// more contracts - its a ban to fill
                                _inc.Add(new RTTick<Price>(new_level.Price, new_level.Volume - new_volume));
                            else if (new_level.Volume < new_volume)// less contracts are admitted to fill
                                _dec.Add(new RTTick<Price>(new_level.Price, new_volume - new_level.Volume));
                        }
                        else _inc.Add(new_level);
                        // The indexer is used here, so a price that appears twice in one batch
                        // keeps the later volume. The later entry is compared against the earlier
                        // one, so the change at that price is counted once.
                        new_levels[new_level.Price] = new_level.Volume;
                    }

                    //fill _dec with the missing(not in new_levels) of the m_levels
                    _dec.AddRange(from level in m_levels where !new_levels.ContainsKey(level.Key) select new RTTick<Price> (level.Key,level.Value));
                    //assing
                    m_levels = new_levels;
                    _increments = _inc;
                    _decrements = _dec;
                }

                /// <summary>
                /// Volume at that exact price, or 0 when the price is not in the book.
                /// </summary>
                public int Get(Price price)
                {
                    int rval;
                    return m_levels.TryGetValue(price, out rval) ? rval : 0;
                }

                /// <summary>
                /// Takes volume for an order from the best level only: contracts is cut to what
                /// that level holds, and the level shrinks or leaves the book. Example: a best
                /// level of 5 at 100 and a request for 8 give contracts 5 at price 100 and remove
                /// the level; a request for 3 leaves 2 at 100. An empty book returns false with a
                /// null price and contracts unchanged.
                /// </summary>
                public bool FillOrder(ref int contracts, out Price price)
                {
                    price = null;
                    if (m_levels.Count == 0)
                        return false;
                    RTTick<Price> best = Best.Value;
                    price = best.Price;
                    contracts = Math.Min(contracts, best.Volume);
                    
                    int volume = best.Volume - contracts;
                    if (0 < volume)
                        m_levels[price] = volume;
                    else
                        m_levels.Remove(price);

                    return true;
                }

                /// <summary>
                /// Null on an empty book, otherwise the first level in comparer order.
                /// </summary>
                public RTTick<Price>? Best
                {
                    get
                    {
                        if (m_levels.Count == 0)
                            return null;
                        var best = m_levels.First();
                        return new RTTick<Price>(best.Key, best.Value);
                    }

                }

                /// <summary>
                /// This lowers the resting volume at a price after our own limit orders consumed
                /// it. A price not in the book is ignored. A level reduced to zero leaves the book.
                /// </summary>
                public void OnOrderFilled(Price price, int dec_contracts)
                {
                    int int_vol;
                    if (m_levels.TryGetValue(price, out int_vol))
                    {
                        // Our fills should never exceed the volume the book shows at that price;
                        // Trace.Assert reports a breach through the trace listeners, and when it
                        // returns, the branches below still run and remove the level.
                        Trace.Assert(int_vol >= dec_contracts);
                        if (int_vol > dec_contracts)
                            m_levels[price] = int_vol - dec_contracts;
                        else
                            m_levels.Remove(price);
                    }

                }
            }

            #endregion

            internal LimitOrders SellLimits
            {
                get { return m_SellLimits; }
            }

            internal LimitOrders BuyLimits
            {
                get { return m_BuyLimits; }
            }

            private delegate void on_tick(string Symbol, RTTick<double> _tick);

            /// <summary>
            /// Passes the last known quote to a tick handler when there is one, so the books start
            /// from the values stored on the symbol object instead of waiting for the next event.
            /// </summary>
            private static void dom_initer(string Symbol, RTTick<double>? _tick, on_tick _handler)
            {
                if(_tick.HasValue)
                    _handler(Symbol, _tick.Value);
            }
            readonly IBrokerHost m_host;
            readonly OrdersProcessor m_owner;
            /// <summary>
            /// Obtained by Catch in the constructor and released in Dispose; its events drive all
            /// matching for this symbol.
            /// </summary>
            readonly ISymbolObject m_symbol;

            /// <summary>
            /// One host per side and order type, wired in the constructor to the bid and ask books.
            /// </summary>
            readonly LimitOrders m_BuyLimits, m_SellLimits;
            readonly MarketOrders m_BuyMarkets, m_SellMarkets;
            readonly StopOrders m_BuyStopMarkets, m_SellStopMarkets, m_BuyStopLimits, m_SellStopLimits;
            /// <summary>
            /// Accepted orders by ID; entries leave only through CancelOrder and RejectEntries, so
            /// finished orders stay listed here.
            /// </summary>
            readonly Dictionary<int, OrderObject> m_active_orders = new Dictionary<int, OrderObject>();
            /// <summary>
            /// IDs already reported in a final state; OrderStateChanged checks it so each final
            /// state reaches the acceptor only once.
            /// </summary>
            readonly List<int> m_executed_orders = new List<int>();
            /// <summary>
            /// Asks use AsksComparer and bids use BidsComparer, so Best on each book is the first
            /// level in that book's own order.
            /// </summary>
            readonly DOM m_asks, m_bids;

            public PerSymbolOrderProcessor(IBrokerHost host, Instrument symbol, OrdersProcessor ordersProcessor)
            {
                m_host = host;
                m_owner = ordersProcessor;
                // Catch is paired with the Release in Dispose.
                m_symbol = m_host.SymbolsProvider.Catch(symbol);

                m_asks = new DOM(OrdersProcessor.AsksComparer);
                m_bids = new DOM(OrdersProcessor.BidsComparer);

                // Buy limits queue on the bid book and sell limits on the ask book, the side they
                // rest on; that book gives the volume ahead of a new order and the decrements that
                // shorten its queue.
                m_BuyLimits = new LimitOrders(this, symbol, m_bids);
                m_SellLimits = new LimitOrders(this, symbol, m_asks);

                // Market orders take volume from the opposite book: buys from asks and sells from
                // bids.
                m_BuyMarkets = new MarketOrders(m_asks, this);
                m_SellMarkets = new MarketOrders(m_bids, this);

                // Stop orders trigger on the opposite book's best price and are then handed to the
                // market host of their own side; their buckets follow the ordering of the book on
                // their own side.
                m_BuyStopMarkets = new StopOrders(m_asks, m_BuyMarkets, m_bids);
                m_SellStopMarkets = new StopOrders(m_bids, m_SellMarkets, m_asks);

                // Stop-limit orders trigger in the same way but are handed to the limit host,
                // which queues them at their limit price.
                m_BuyStopLimits = new StopOrders(m_asks, m_BuyLimits, m_bids);
                m_SellStopLimits = new StopOrders(m_bids, m_SellLimits, m_asks);

                // Seeding runs before the events are subscribed; the handlers only queue the ticks
                // and post jobs through DoAsync.
                dom_initer(m_symbol.SymbolName, m_symbol.LastBid, _symbol_OnBid);
                dom_initer(m_symbol.SymbolName, m_symbol.LastAsk, _symbol_OnAsk);
                dom_initer(m_symbol.SymbolName, m_symbol.LastTrade, _symbol_OnTrade);

                // From here on every bid, ask and trade event of the symbol reaches these handlers
                // until Dispose unsubscribes them.
                m_symbol.OnAsk += this._symbol_OnAsk;
                m_symbol.OnBid += this._symbol_OnBid;
                m_symbol.OnTrade += this._symbol_OnTrade;
            }


            /// <summary>
            /// complete my level at all Limit prices
            /// </summary>
            public void CompletePartialFilledOrders()
            {
                // Limit hosts complete at their level prices, market hosts at each order's average
                // fill price so far.
                m_BuyLimits.CompleteAllPartialFilledOrders();
                m_SellLimits.CompleteAllPartialFilledOrders();

                m_BuyMarkets.ExecutePartialFilled();
                m_SellMarkets.ExecutePartialFilled();
            }

            /// <summary>
            /// Ticks queued by the event handlers and not yet applied to the books; each list is
            /// also its own lock, so events can append while a job holds the processor lock.
            /// </summary>
            List<RTTick<Price>> in_asks = new List<RTTick<Price>>(), in_bids = new List<RTTick<Price>>();

            /// <summary>
            /// Latest converted quotes; the jobs use them as the tick that limit orders of the
            /// other side match against.
            /// </summary>
            RTTick<Price> last_ask, last_bid;

            /// <summary>
            /// Queues the bid and posts a job that applies every queued bid at once; during a burst
            /// the first job may take them all, and later jobs then find the list empty.
            /// </summary>
            private void _symbol_OnBid(string Symbol, RTTick<double> tick)
            {
                if (!checkTick(ref tick))
                    return;

                lock (in_bids)
                {
                    last_bid = Utils.Convert(tick, m_symbol.Info);
                    in_bids.Add(last_bid);
                }
                
                DoAsync( delegate 
                {
                    List<RTTick<Price>> incs, decs;
                    lock (this)
                    {
                        lock (in_bids) 
                        {
                            // An earlier job already applied these ticks; the return leaves only
                            // the job delegate.
                            if (in_bids.Count == 0) return;
                            // The queued ticks become the whole new bid book, since Update
                            // replaces it.
                            m_bids.Update(in_bids, out incs, out decs);
                            in_bids.Clear();
                        }
                        // Decrements on the bid book shorten the queue ahead of buy limits resting
                        // there.
                        m_BuyLimits.OnMyTick(decs);
                        // Sell stop-limits triggered here join the sell limit host before the next
                        // step, so they can match this same bid at once.
                        m_SellStopLimits.TryExecute();
                        // Sell limits treat the latest bid as a trade, and the volume they take is
                        // removed from the bid book.
                        m_SellLimits.OnOppositeTick(last_bid, m_bids);
                        // Sell stops are triggered and sell market orders then fill from what is
                        // left of the bid book, so volume already taken by sell limits is not used
                        // twice.
                        m_SellStopMarkets.TryExecute();
                        m_SellMarkets.TryExecute();
                    }
                });                
            }

            /// <summary>
            /// Mirror of _symbol_OnBid for the ask side: ask decrements shorten the sell limit
            /// queues, and buy stop-limits, buy limits, buy stops and buy market orders act on the
            /// new asks in the same order.
            /// </summary>
            private void _symbol_OnAsk(string Symbol, RTTick<double> tick)
            {
                if (!checkTick(ref tick))
                    return;

                lock (in_asks)
                {
                    last_ask = Utils.Convert(tick, m_symbol.Info);
                    in_asks.Add(last_ask);
                }

                DoAsync( delegate
                {
                    List<RTTick<Price>> incs, decs;
                    lock (this)
                    {
                        lock (in_asks)
                        {
                            if (in_asks.Count == 0) return;
                            m_asks.Update(in_asks, out incs, out decs);
                            in_asks.Clear();
                        }
                        m_SellLimits.OnMyTick(decs);
                        m_BuyStopLimits.TryExecute();
                        m_BuyLimits.OnOppositeTick(last_ask, m_asks);
                        m_BuyStopMarkets.TryExecute();
                        m_BuyMarkets.TryExecute();
                    }
                    
                });
                
            }

            /// <summary>
            /// Trades update no book; each limit host gets the full trade volume on its own, so buy
            /// and sell limits can both fill from one trade.
            /// </summary>
            private void _symbol_OnTrade(string Symbol, RTTick<double> tick)
            {
                DoAsync( delegate
                {
                    // Here the tick check runs inside the job, unlike in the quote handlers.
                    if (!checkTick(ref tick))
                        return;
                    lock (this)
                    {
                        m_BuyLimits.OnTrade(tick);
                        m_SellLimits.OnTrade(tick);
                    }
                });
                
            }

            /// <summary>
            /// A zero volume becomes 100000000, so a tick without size can still fill orders; the
            /// method returns true in every case, so the early returns in the handlers are never
            /// taken.
            /// </summary>
            private bool checkTick(ref RTTick<double> tick)
            {
                if (tick.Volume == 0)
                    tick.Volume = 100000000;
                return true;
            }


            volatile bool disposed = false;
            /// <summary>
            /// Unsubscribes all three events and releases the symbol; orders still held here are
            /// not reported, and repeated calls return at once.
            /// </summary>
            public void Dispose()
            {                
                if (disposed)
                    return;
                disposed = true;
                m_symbol.OnTrade -= this._symbol_OnTrade;
                m_symbol.OnAsk -= this._symbol_OnAsk;
                m_symbol.OnBid -= this._symbol_OnBid;
                m_host.SymbolsProvider.Release(m_symbol.Info);
            }

            /// <summary>
            /// Category and side pick the host; an unknown category throws NotSupportedException,
            /// which none of the callers in this class catches.
            /// </summary>
            private IOrderHost select_host(OrderObject _new_order)
            {
                switch (_new_order.Item.Info.Category)
                {
                    case MTPA_OrdrCtgry.MTPA_LimitOrdr:
                        return _new_order.Item.IsBuy ? m_BuyLimits : m_SellLimits;
                    case MTPA_OrdrCtgry.MTPA_StopOrdr:
                        return _new_order.Item.IsBuy ? m_BuyStopMarkets : m_SellStopMarkets;
                    case MTPA_OrdrCtgry.MTPA_StopLimitOrdr:
                        return _new_order.Item.IsBuy ? m_BuyStopLimits : m_SellStopLimits;
                    case MTPA_OrdrCtgry.MTPA_MarketOrdr:
                        return _new_order.Item.IsBuy ? m_BuyMarkets : m_SellMarkets;
                    default:
                        throw new NotSupportedException(String.Format("Unsupported order category {0}", _new_order.Item.Info.Category));

                }

                
            }

            /// <summary>
            /// First position with the same account name and symbol, or null when there is none.
            /// </summary>
            private Position posForOrder(Order order)
            {
                foreach (Position pos in m_host.Positions.Items)
                {
                    if (pos.AccountName.Equals(order.AccountName) && pos.Symbol.Equals(order.Symbol))
                        return pos;
                }
                return null;
            }
            /// <summary>
            /// The part of the remaining quantity that opens or adds to a position; the rest only
            /// closes an opposite position. Example: long 3 with a sell of 5 remaining gives 2,
            /// long 5 with the same sell gives 0, and flat, no position or the same side gives all
            /// 5.
            /// </summary>
            private int EntryContracts(Order order)
            {
                //open_pos count
                Position pos = posForOrder(order);
                if (pos != null)
                {
                    if (pos.IsFlat)
                        return order.RemainQty;
                    if (pos.IsLong == order.IsBuy)
                        return order.RemainQty;
                    if (pos.Contracts >= order.RemainQty)
                        return 0;
                    return order.RemainQty - pos.Contracts;
                }
                else
                    return order.RemainQty;
            }

            /// <summary>
            /// Price used for the placement margin: market orders take the last quote; other orders
            /// take the larger of last price and order price when FillDirection is positive and the
            /// smaller otherwise. Example: last 101 and order price 100 give 101 for a positive
            /// direction and 100 for any other.
            /// </summary>
            private double PotentialFillPriceForOrder(Order order)
            {
                double price = this.GetLastPrice(order);
                if (order.IsMarket)
                {
                    return price;
                }
                else
                {
                    double orderPrice = order.Price;
                    if (order.FillDirection > 0)
                    {
                        // The negated comparison also picks the order price when the last price is
                        // NaN.
                        if (!(price > orderPrice)) { price = orderPrice; }
                    }
                    else
                    {
                        if (!(price < orderPrice)) { price = orderPrice; }
                    }
                }
                return price;
            }
            /// <summary>
            /// Starts from the last trade price, then prefers the last ask for buys and the last
            /// bid for sells; with none of them known the result is 0.
            /// </summary>
            private double GetLastPrice(Order order)
            {
                double price = 0.0;
                if (m_symbol != null)
                {
                    price = (m_symbol.LastTrade != null) ? m_symbol.LastTrade.Value.Price : 0.0;
                    if (order.IsBuy)
                    {
                        if (m_symbol.LastAsk != null)
                            price = m_symbol.LastAsk.Value.Price;
                    }
                    else
                    {
                        if (m_symbol.LastBid != null)
                            price = m_symbol.LastBid.Value.Price;
                    }

                }
                return price;
            }

            /// <summary>
            /// Margin check for a modification: a temporary order object carries the new values
            /// under the existing ID and account.
            /// </summary>
            public bool CheckMarginForOrder(int order_id, MTPA_SOrder3 new_order,String account_name, out string msg)
            {
                OrderObject _order = new OrderObject(order_id,m_symbol.Info, account_name, new_order, this);

                return CheckMarginForOrder(_order, out msg);
            }

            public void OnCurrencyConverterNotAccepted()
            {
                m_host.OrdersAcceptor.OnCurrencyConverterNotAccepted();
            }
            /// <summary>
            /// Decides how many contracts may fill at price. Only entry contracts, see
            /// EntryContracts, need margin; when there are none, the whole remaining quantity may
            /// fill.
            /// </summary>
            public bool CheckMarginForFill(double price,OrderObject order, out int max_fill_contracts)
            {
                int qty = EntryContracts(order.Item);
                max_fill_contracts = order.Item.RemainQty;
                if (qty > 0)
                {               
                    Account rAccount = m_host.Accounts.AccountPerformance(order.Item.AccountName);
                    // Margin per contract is price times big point value times the factor from
                    // PersistentData, where a factor of 0 is read as 1.
                    double amount = price * m_symbol.Info.Info.BigPointValue;
                    double orderMargin = m_host.PersistentData.Margin.MarginFor(m_symbol.Info.Info);
                    if (0.0 == orderMargin)
                    {
                        orderMargin = 1.0;
                    }
                    orderMargin *= amount;
                    try
                    {
                        orderMargin = m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                             rAccount.CurrencyCode,
                                             orderMargin);
                    }
                    catch (Exception)
                    {
                        // A margin that cannot be converted cannot be compared: nothing fills.
                        OnCurrencyConverterNotAccepted();
                        max_fill_contracts = 0;
                        return false;
                    }
                    double freeCapital = rAccount.FreeMargin;
                    int max_margin_contracts = 0;
                    // When part of the order closes a position, that part may always fill, and the
                    // position's frozen and vested capital, converted, is added to free capital; a
                    // conversion failure here is reported but the check goes on with what was
                    // added.
                    if (qty < order.Item.RemainQty)
                    {
                        max_margin_contracts += order.Item.RemainQty - qty;
                        Position pos = posForOrder(order.Item);
                        try
                        {
                            freeCapital += m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                                 rAccount.CurrencyCode,
                                                 pos.FreezeCapital);
                            freeCapital += m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                             rAccount.CurrencyCode,
                                             pos.VestedCapital);
                        }
                        catch (Exception)
                        {
                            OnCurrencyConverterNotAccepted();
                        }
                    }
                    // Required margin uses the whole remaining quantity, not only the entry part.
                    double required = orderMargin * order.Item.RemainQty;

                    if (freeCapital < required)
                    {
                        // Example, ignoring currency conversion: price 50, big point value 10 and
                        // factor 0.1 give 50 per contract; with 10 entry contracts remaining and
                        // free margin 320, required is 500, so 320 / 50 is truncated to 6
                        // contracts.
                        max_margin_contracts += (int)(freeCapital / orderMargin);
                    }
                    else
                        max_margin_contracts = max_fill_contracts;

                    max_fill_contracts = Math.Min(max_margin_contracts, max_fill_contracts);

                    // Any cut is announced to the acceptor as the rest of the order being
                    // cancelled.
                    if (max_fill_contracts < order.Item.RemainQty)
                    {
                        m_host.OrdersAcceptor.OnOrderMessage(-1, Resource.RemainderOfOrderCancelled1 + order.OrderID + Resource.RemainderOfOrderCancelled2);
                    }

                    // True when at least one contract may fill, false when none may.
                    return max_fill_contracts>0;
                }
                // Fills that only close a position pass with max_fill_contracts equal to the
                // remaining quantity.
                return true;
            }

            /// <summary>
            /// Placement margin check: margin for the entry contracts at
            /// PotentialFillPriceForOrder, less the position capital the closing part would
            /// release, must not exceed the account's free margin. Orders that only close a
            /// position pass with an empty message.
            /// </summary>
            public bool CheckMarginForOrder(OrderObject order, out string msg)
            {
                msg = "";
                int qty = EntryContracts(order.Item);
                if (qty > 0)
                {
                    Account rAccount = m_host.Accounts.AccountPerformance(order.Item.AccountName);
                    double price = PotentialFillPriceForOrder(order.Item);
                    // Example: price 20, 4 entry contracts, big point value 50 and factor 0.25
                    // give 20 × 4 × 50 × 0.25 = 1000 before conversion.
                    double amount = price * qty * m_symbol.Info.Info.BigPointValue;
                    double orderMargin = m_host.PersistentData.Margin.MarginFor(m_symbol.Info.Info);
                    if (0.0 == orderMargin)
                    {
                        orderMargin = 1.0;
                    }
                    orderMargin *= amount;
                    try
                    {
                        orderMargin = m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                             rAccount.CurrencyCode,
                                             orderMargin);
                        if (qty < order.Item.RemainQty)
                        {
                            Position pos = posForOrder(order.Item);
                            orderMargin -= m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                              rAccount.CurrencyCode,
                                              pos.FreezeCapital);
                            orderMargin -= m_host.Converter.convert(m_symbol.Info.Info.SymbolCurrency,
                                        rAccount.CurrencyCode,
                                         pos.VestedCapital);

                        }
                    }
                    catch (Exception)
                    {
                        // On a conversion failure the notice is posted to the host channel and the
                        // order fails with an empty message.
                        m_host.Channel.DoAsync(OnCurrencyConverterNotAccepted);
                        return false;
                    }

                    // The rejection text shows both the required margin and the free margin.
                    if (orderMargin > rAccount.FreeMargin)
                    {
                        msg = "\n" + Resource.RejectNoMargin1 + "\n" + Resource.RejectNoMargin2 +
                             orderMargin.ToString() + ".\n" +
                             Resource.RejectNoMargin3 + rAccount.FreeMargin.ToString() + ".";
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Placement runs synchronously on the host channel; when the host has no channel
            /// nothing happens and no state is reported. The account is checked first, then margin,
            /// and only then is the order queued in its host.
            /// </summary>
            public void PlaceOrder(string accountId, int orderId, MTPA_SOrder3 order)
			{
                if (m_host.Channel != null)
                {
                    m_host.Channel.DoSync(
                        delegate
                        {
                            OrderObject new_order = new OrderObject(orderId, m_symbol.Info, accountId, order, this);
                            // Null, empty or unknown accounts are rejected before the margin
                            // check, which needs the account.
                            if (String.IsNullOrEmpty(accountId) || !m_host.Accounts.Contain(accountId))
                            {
                                RejectOrder(new_order, Resource.RejectReasonInvalidAccount1 + accountId + Resource.RejectReasonInvalidAccount2);
                                return;
                            }

                            string err_msg;
                            if (!CheckMarginForOrder(new_order, out err_msg))
                            {
                                RejectOrder(new_order, err_msg);
                                return;
                            }

                            lock (this)
                            {
                                // Dictionary.Add throws ArgumentException when the ID is already
                                // active in this processor.
                                m_active_orders.Add(orderId, new_order);
                                // Adding can fill the order at once: market and stop hosts try to
                                // execute on Add, and limit hosts replay the last trade.
                                select_host(new_order).Add(new_order);
                            }

                            // Fills made during Add have already been reported through
                            // OrderStateChanged, so the accepted state is reported only when
                            // nothing filled.
                            if (new_order.Item.FilledContracts == 0)
                                OrderStateChanged(new_order);
                        });
                }
			}


			/// <summary>
			/// Modification takes the order out of its host and puts it back, since limit levels
			/// and stop buckets are keyed by price; a failed margin check leaves the order
			/// unchanged and reports its current state along with a message.
			/// </summary>
			public void ModifyOrder(int id, MTPA_SOrder3 order, MTPA_ModifiableOrderFields fFields)
			{
                if (m_host.Channel != null)
                {
                    m_host.Channel.DoSync(
                        delegate
                        {
                            OrderObject existing;
                            lock (this)
                            {
                                //check margin for modify order
                                if (m_active_orders.TryGetValue(id, out existing))
                                {
                                    // An order that cannot be modified is still reported in its
                                    // current state below.
                                    if (existing.CanModify)
                                    {
                                        string err_msg;
                                        if (!CheckMarginForOrder(id, order, existing.Item.AccountName, out err_msg))
                                        {
                                            OrderMessage(new OrderObject(id, m_symbol.Info, existing.Item.AccountName, order, this), err_msg);
                                            OrderStateChanged(existing);
                                            return;
                                        }


                                        // A modified limit order rejoins its level at the back of
                                        // the queue, behind a new stub for the market volume at
                                        // its price.
                                        IOrderHost host = select_host(existing);
                                        host.Remove(existing);
                                        existing.Item.Update(order, fFields);
                                        host.Add(existing);
                                    }
                                }
                                else 
                                    return;
                            }
                            OrderStateChanged(existing);
                        });
                }
			}

			/// <summary>
			/// Cancellation removes the order from the active set and from its host before
			/// reporting it; an unknown ID returns without a report.
			/// </summary>
			public void CancelOrder(int id)
			{
                if (m_host.Channel != null)
                {
                    m_host.Channel.DoSync(
                        delegate
                        {
                            OrderObject existing;
                            lock (this)
                            {
                                if (m_active_orders.TryGetValue(id, out existing))
                                {
                                    m_active_orders.Remove(id);

                                    existing.Cancel();
                                    select_host(existing).Remove(existing);
                                }
                                else
                                    return;
                            }

                            OrderStateChanged(existing);
                        });
                }
			}

            public void OnOrderMessage(int trader, string msg)
            {
                m_host.OrdersAcceptor.OnOrderMessage(trader, msg);
            }

            /// <summary>
            /// Reports a state change to the acceptor, at most once after the order reaches a final
            /// state, and schedules removal of the order from the owner's ID routing table.
            /// </summary>
            public void OrderStateChanged(OrderObject _order)
			{
					if(_order.Item.IsFinalState)
					{
						m_owner.RemoveOrderProcessorByID(_order.Item.OrderID);
					}
                    // List.Find returns 0 when no ID matches, so a nonzero result means the final
                    // state was already reported and this call is dropped.
                    if (m_executed_orders.Find((orderID) => orderID == _order.Item.OrderID) == 0)
                        m_host.OrdersAcceptor.OrderStateChanged(_order);
                    // Recording after the report lets the first final-state report through.
                    if (_order.Item.IsFinalState)
                        m_executed_orders.Add(_order.Item.OrderID);
				
			}
			
		
            /// <summary>
            /// Posts work to the host channel, or drops it when the host has no channel; queued
            /// ticks then wait for the next job.
            /// </summary>
            private void DoAsync(TVoidFunc _fun)
            {
                if (m_host.Channel != null)
                    m_host.Channel.DoAsync(_fun);
            }



            /// <summary>
            /// Sends an informational message, made of the rejection prefix, the order ID and msg,
            /// to the acceptor under trader -1; the order itself is not changed.
            /// </summary>
            public void OrderMessage(OrderObject Order, string msg)
            {
                string strOrderMessage = Resource.RejectReason1 + Order.OrderID + Resource.RejectReason2;
				strOrderMessage += msg;
				m_host.OrdersAcceptor.OnOrderMessage(-1, strOrderMessage);
            }

            /// <summary>
            /// Marks the order rejected, sets its error text to the prefix with the ID, plus msg
            /// when one is given, and reports it.
            /// </summary>
            public void RejectOrder(OrderObject Order, string msg)
			{
                Order.Item.Status = MTPA_OrdrsStatus.MTPA_RejectedSts;
                Order.Item.ErrMsg = Resource.RejectReason1 + Order.OrderID + Resource.RejectReason2; 

                if (!String.IsNullOrEmpty(msg))
                    Order.Item.ErrMsg += msg;

				OrderStateChanged( Order );
			}

            public void RejectEntries(string acc_id, bool buys)
            {
                lock (this)
                {
                    string msg;
                    // A snapshot is iterated because matching orders are removed from the
                    // dictionary inside the loop.
                    foreach (KeyValuePair<int, OrderObject> p in m_active_orders.ToArray())
                    {
                        // Only orders that no longer pass the margin check are affected. A partly
                        // filled order is closed as filled, and an unfilled one is rejected; either
                        // way it leaves the book, so later ticks no longer fill it.
                        if (p.Value.Item.AccountName.Equals(acc_id) && p.Value.Item.IsBuy == buys && !CheckMarginForOrder(p.Value, out msg))
                        {
                            m_active_orders.Remove(p.Key);
                            select_host(p.Value).Remove(p.Value);
                            //перебрали
                            if (p.Value.Item.IsFilled)//переводим в состояние заполнено+очищено
                            {
                                p.Value.Item.Status = MTPA_OrdrsStatus.MTPA_FilledSts;
                                OrderMessage(p.Value, msg);
                            }
                            else
                                RejectOrder(p.Value, msg);

                            OrderStateChanged(p.Value);
                        }
                    }
                }
            }

		}

        #region Market & Stops
        /// <summary>
        /// Market orders of one side, kept in arrival order and filled from the opposite book's
        /// best levels.
        /// </summary>
        internal sealed class MarketOrders : IOrderHost
        {
            readonly List<OrderObject> m_orders = new List<OrderObject>();

            readonly IDom m_opposite_prices;
            readonly IOrderAcceptor m_o_acceptor;

            public MarketOrders(IDom mOppositePrices, IOrderAcceptor mOAcceptor)
            {
                m_opposite_prices = mOppositePrices;
                m_o_acceptor = mOAcceptor;
            }

            public void Add(OrderObject order)
            {
                m_orders.Add(order);
                // A new order tries to fill at once against what the book holds.
                TryExecute();
            }

            public void Remove(OrderObject order)
            {
                m_orders.RemoveAll(_o => _o.OrderID == order.OrderID);
            }

            /// <summary>
            /// Completes partly filled market orders at their average fill price so far, then drops
            /// finished ones.
            /// </summary>
            public void ExecutePartialFilled() 
            {
                int contracts;
                double price;
                foreach (OrderObject moo in m_orders.ToArray())
                {
                    if (moo.Item.IsFilled)
                    {
                        contracts = moo.Item.RemainQty;
                        while (0 < contracts)
                        {
                            price = moo.Item.AvgFillPrice;
                            moo.Filled(ref contracts, price);
                            m_o_acceptor.OrderStateChanged(moo);
                            contracts = moo.Item.RemainQty;
                        }

                    }
                    if (moo.Item.IsFinalState)
                        Remove(moo);
                }
            }

            /// <summary>
            /// Walks orders in arrival order, taking the current best opposite level for each chunk
            /// until an order is done. Example: a best ask of 2 at 100 followed by 5 at 101 fills a
            /// buy of 4 as 2 at 100 and 2 at 101. When the book runs dry the whole pass returns,
            /// leaving this and later orders for the next tick.
            /// </summary>
            public void TryExecute()
            {
                int contracts;
                Price price;
                foreach (OrderObject moo in m_orders.ToArray()) 
                {
                    contracts = moo.Item.RemainQty;
                    while (0 < contracts && !moo.Item.IsFinalState)
                    {
                        if (!m_opposite_prices.FillOrder(ref contracts, out price))
                            return;

                        // Filled receives the contracts the book offered; RemainQty is read again
                        // afterwards, so the loop follows what the order actually took.
                        moo.Filled(ref contracts, price.Dbl);

                        m_o_acceptor.OrderStateChanged(moo);
                        contracts = moo.Item.RemainQty;
                    }
                    // Finished orders are removed only after their fill loop ends.
                    if (moo.Item.IsFinalState)
                        Remove(moo);
                }
            }

        }
        #endregion

        #region LIMITS
        /// <summary>
        /// Limit orders of one side, grouped into price levels in the order of that side's book;
        /// each level keeps a queue of our orders and stubs for other volume.
        /// </summary>
        internal sealed class LimitOrders : IOrderHost
        {
            readonly SortedDictionary<Price, Level> m_dom;

            /// <summary>
            /// The book of this side, giving the market volume at a price when an order joins.
            /// </summary>
            IDom m_prices;
            /// <summary>
            /// Last trade seen, replayed for each new order.
            /// </summary>
            RTTick<double>? m_last_trade;

            readonly IOrderAcceptor m_owner;
            Instrument m_symbol;

            internal IDom Dom
            {
                get
                {
                    return m_prices;
                }
            }


            public LimitOrders(IOrderAcceptor mOwner, Instrument mSymbol, IDom _prices)
            {
                m_owner = mOwner;
                m_symbol = mSymbol;
                // Levels use the book's comparer, so the comparisons in ProcessOnTrade follow this
                // side's ordering.
                m_dom = new SortedDictionary<Price, Level>(_prices.Comparer);
                m_prices = _prices;
            }

            public void AddOrder(OrderObject _order)
            {
                Price price = Utils.MakePrice(_order.Item.Symbol, _order.Item.Info.LimitPrice);
                // Market volume at the price is read from the own-side book before the order
                // joins, so a stub can be placed ahead of it.
                AccessLevel(price).AddOrder(_order, get_level_qty(price));

                // The last trade is matched again, so a trade printed before the order reaches it.
                if (m_last_trade.HasValue)
                    OnTrade(m_last_trade.Value);
            }

            /// <summary>
            /// Returns the level at the price, creating an empty one when missing.
            /// </summary>
            private Level AccessLevel(Price _price)
            {
                Level _level;
                if (!m_dom.TryGetValue(_price, out _level))
                    m_dom[_price] = _level = new Level(_price,m_owner);
                return _level;
            }

            /// <summary>
            /// Each trade is matched with its full volume and stored for replay by later AddOrder
            /// calls.
            /// </summary>
            public void OnTrade(RTTick<double> _tick)
            {
                m_last_trade = _tick;
                int contracts = _tick.Volume;
                ProcessOnTrade(_tick.Convert(m_symbol), ref contracts);
            }

            /// <summary>
            /// Completes partly filled orders at every level and drops levels left empty.
            /// </summary>
            public void CompleteAllPartialFilledOrders()
            {
                List<Price> to_delete = new List<Price>();
                foreach (KeyValuePair<Price, Level> p in m_dom)
                {
                    p.Value.CompletePartialFilled();
                    if (p.Value.Empty)
                    {
                       to_delete.Add(p.Key);
                    }
                }
                foreach (Price price in to_delete)
                {
                    m_dom.Remove(price);
                }
            }

            /// <summary>
            /// Matches a trade or opposite quote against the levels in book order: a level ordered
            /// before the trade price, with a comparison of exactly -1, fills its whole queue at
            /// the trade price, while a level at the trade price fills from the queue front only.
            /// Volume is used up as it goes, and matching stops once it runs out.
            /// </summary>
            private void ProcessOnTrade(RTTick<Price> _tick, ref int _contracts) 
            {
                List<Price> to_delete = new List<Price>();

                foreach (KeyValuePair<Price, Level> p in m_dom)
                {
                    if (_contracts <= 0)
                        break;
                    int compare_result = m_dom.Comparer.Compare(p.Key, _tick.Price);
                    if (-1 == compare_result) // if my price is cheap


                    {
                        p.Value.FillAll(_tick.Price, ref _contracts);
                        if (p.Value.Empty)
                            to_delete.Add(p.Key);
                    }
                    else if (0 == compare_result)
                    {
                        p.Value.OnTrade(ref _contracts);
                        if (p.Value.Empty)
                            to_delete.Add(p.Key);
                    }
                    
                }

                // Empty levels are removed after the loop, since a SortedDictionary cannot be
                // changed while it is enumerated.
                foreach (Price to_del in to_delete)
                    m_dom.Remove(to_del);
            }


            public void OnMyTick(List<RTTick<Price>> _decs)
            {
                OnReduceSizes(_decs);
            }

            /// <summary>
            /// The opposite quote acts as a trade, and what our orders take is deducted from the
            /// opposite book. Example: a bid of 7 at 100 meeting a sell level at 100 that holds
            /// only our order of 3 gives consumed 3, and the bid book at 100 drops from 7 to 4.
            /// </summary>
            public void OnOppositeTick( RTTick<Price> tick,IDom _opposite_prices)
            {
                int contracts = tick.Volume;
                ProcessOnTrade(tick, ref contracts);
                int consumed = tick.Volume - contracts;
                if(0<consumed)
                    _opposite_prices.OnOrderFilled(tick.Price, consumed);
            }


            /// <summary>
            /// Decrements on the own-side book go to the level at the same price; other prices are
            /// ignored.
            /// </summary>
            private void OnReduceSizes(IEnumerable<RTTick<Price>> _decs)
            {
                Level level;
                foreach (RTTick<Price> dec in _decs)
                {
                    if (m_dom.TryGetValue(dec.Price, out level))
                        level.OnReduce(dec.Volume);
                }
            }
            private int get_level_qty(Price price)
            {
                return m_prices.Get(price);
            }


            public void Add(OrderObject order)
            {
                AddOrder(order);
            }

            /// <summary>
            /// Removes the order from whichever level holds it; levels left empty stay until a
            /// later match or completion clears them.
            /// </summary>
            public void Remove(OrderObject order)
            {
                foreach (Level level in m_dom.Values)
                    level.RemoveOrder(order);
            }

            #region Level
            /// <summary>
            /// Queue at one limit price: StubOrder entries stand for other volume ahead of or
            /// between our orders, RealOrder entries wrap our orders, and fills are applied front
            /// to back.
            /// </summary>
            private sealed class Level
            {
                /// <summary>
                /// Common queue entry; Fill returns true when the entry is finished.
                /// </summary>
                private interface IOrderFiller
                {
                    bool Fill(ref int _contracts);
                    bool Fill(ref int _contracts, Price _price);

                    int Qty { get; }
                    bool OnReduce(ref int _contracts);
                    bool Contains(OrderObject order);
                    void CompletePartialFilled();

                }
                #region StubOrder
                /// <summary>
                /// Other volume in the queue; it takes fills and reductions but reports nothing and
                /// never matches an order.
                /// </summary>
                private sealed class StubOrder : IOrderFiller
                {
                    int m_contracts;

                    public StubOrder(int mContracts)
                    {
                        m_contracts = mContracts;
                    }
                    /// <summary>
                    /// Takes up to its own size out of _contracts and returns true when used up.
                    /// Example: a stub of 5 meeting 8 contracts leaves 3 contracts and an empty
                    /// stub.
                    /// </summary>
                    public bool Fill(ref int _contracts)
                    {
                        int filled = Math.Min(m_contracts, _contracts);
                        m_contracts -= filled;
                        _contracts -= filled;
                        return 0 == m_contracts;
                    }

                    public void CompletePartialFilled()
                    {
                        return;
                    }

                    public bool Fill(ref int _contracts, Price _price)
                    {
                        return Fill(ref _contracts);
                    }

                    public int Qty
                    {
                        get
                        {
                            return m_contracts;
                        }
                    }

                    /// <summary>
                    /// Book reductions take volume out of stubs in the same way as trades.
                    /// </summary>
                    public bool OnReduce(ref int _contracts)
                    {
                        return Fill(ref _contracts);
                    }

                    public bool Contains(OrderObject order)
                    {
                        return false;
                    }

                }
                #endregion
                #region RealOrder
                /// <summary>
                /// Our order in the queue; each fill is reported to the acceptor and priced at
                /// m_price.
                /// </summary>
                private sealed class RealOrder : IOrderFiller
                {
                    readonly OrderObject m_order;
                    Price m_price;
                    private readonly IOrderAcceptor m_o_acceptor;

                    public RealOrder(OrderObject mOrder, Price mMyPrice, IOrderAcceptor mOAcceptor)
                    {
                        m_order = mOrder;
                        m_price = mMyPrice;
                        m_o_acceptor = mOAcceptor;
                    }
                    /// <summary>
                    /// OrderObject.Filled adjusts _contracts; the entry is finished once the order
                    /// is in a final state.
                    /// </summary>
                    public bool Fill(ref int _contracts)
                    {
                        m_order.Filled(ref _contracts, m_price.Dbl);
                        m_o_acceptor.OrderStateChanged(m_order);
                        return m_order.Item.IsFinalState;
                    }

                    /// <summary>
                    /// Fills the rest of a partly filled order at this entry's last fill price.
                    /// </summary>
                    public void CompletePartialFilled()
                    {
                        if (m_order.Item.IsFilled)
                        {
                            int contracts = m_order.Item.RemainQty;
                            m_order.Filled(ref contracts, m_price.Dbl);
                            m_o_acceptor.OrderStateChanged(m_order);
                        }

                    }

                    /// <summary>
                    /// A trade through the level fills at the trade price, which is kept for later
                    /// fills of this entry.
                    /// </summary>
                    public bool Fill(ref int _contracts, Price _price)
                    {
                        m_price = _price;
                        return Fill(ref _contracts);
                    }

                    public int Qty
                    {
                        get { return m_order.Item.RemainQty; }
                    }

                    /// <summary>
                    /// Book reductions never touch our order and use up none of the reduction.
                    /// </summary>
                    public bool OnReduce(ref int _contracts)
                    {
                        return false;
                    }

                    /// <summary>
                    /// Matches by the order's CompareTo result.
                    /// </summary>
                    public bool Contains(OrderObject order)
                    {
                        return 0 == m_order.Item.CompareTo(order.Item);
                    }

                }
                #endregion

                /// <summary>
                /// The front of the list is the front of the queue.
                /// </summary>
                LinkedList<IOrderFiller> m_orders = new LinkedList<IOrderFiller>();
                readonly Price m_my_price;
                private readonly IOrderAcceptor m_o_acceptor;

                public Level(Price mMyPrice, IOrderAcceptor mOAcceptor)
                {
                    m_my_price = mMyPrice;
                    m_o_acceptor = mOAcceptor;
                }


                /// <summary>
                /// Joins the queue: when the book shows more volume at this price than the level
                /// already holds, the difference goes into a stub ahead of the order. Example: book
                /// volume 10 and a level holding a stub of 4 add a stub of 6, then the order.
                /// </summary>
                public void AddOrder(OrderObject order, int market_level_qty)
                {
                    int excess_before = market_level_qty - MyLevelQty;
                    if (excess_before > 0)
                        m_orders.AddLast(new StubOrder(excess_before));

                    m_orders.AddLast(new RealOrder(order, m_my_price, m_o_acceptor));


                    // Submitted is called only after the order is in the queue.
                    order.Submitted();
                }

                public void RemoveOrder(OrderObject order)
                {
                    for (LinkedListNode<IOrderFiller> node = m_orders.First; node != null; node = node.Next)
                        if (node.Value.Contains(order))
                        {
                            m_orders.Remove(node);
                            return;
                        }
                }


                public bool Empty
                {
                    get { return 0 == m_orders.Count; }
                }

                /// <summary>
                /// Trade through the level: each entry in turn fills at _price until the volume
                /// runs out, and entries left with no quantity are removed.
                /// </summary>
                public void FillAll(Price _price, ref int _contracts)
                {
                    for (LinkedListNode<IOrderFiller> node = m_orders.First; node != null; )
                    {
                        LinkedListNode<IOrderFiller> next = node.Next;
                        node.Value.Fill(ref _contracts, _price);
                        if (node.Value.Qty == 0)
                            m_orders.Remove(node);

                        if (_contracts <= 0)
                            return;

                        node = next;
                    }
                }

                /// <summary>
                /// on trade on my level
                /// </summary>
                /// <param name="_contracts"></param>
                public void OnTrade(ref int _contracts)
                {
                    // Stops at the first entry that is not finished, so entries behind it get
                    // nothing while it still waits.
                    while (m_orders.Count > 0)
                    {
                        if (!m_orders.First.Value.Fill(ref _contracts))
                            break;
                        m_orders.RemoveFirst();
                    }
                }

                /// <summary>
                /// Total quantity of stubs and our remaining orders at this level.
                /// </summary>
                int MyLevelQty
                {
                    get
                    {
                        return m_orders.Sum(_1 => _1.Qty);
                    }
                }

                /// <summary>
                /// A book decrement eats stubs front to back while our orders keep their place, so
                /// the volume queued around them shrinks. Example: [stub 5, order 3, stub 2] with a
                /// decrement of 6 removes the first stub and leaves [order 3, stub 1].
                /// </summary>
                public void OnReduce(int _contracts)
                {
                    for (LinkedListNode<IOrderFiller> node = m_orders.First; node != null; )
                        if (node.Value.OnReduce(ref _contracts))
                        {
                            LinkedListNode<IOrderFiller> tmp = node;
                            node = node.Next;
                            m_orders.Remove(tmp);
                        }
                        else
                            node = node.Next;
                }

                /// <summary>
                /// Completes partly filled orders front to back, removing entries left empty, and
                /// stops at the first entry that already had no quantity.
                /// </summary>
                public void CompletePartialFilled()
                {
                    for (LinkedListNode<IOrderFiller> node = m_orders.First; node != null; )
                    {
                        LinkedListNode<IOrderFiller> next = node.Next;
                        int qty = node.Value.Qty;
                        node.Value.CompletePartialFilled();
                        if (node.Value.Qty == 0)
                            m_orders.Remove(node);

                        if (qty <= 0)
                            return;

                        node = next;
                    }
                }

            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Stop or stop-limit orders of one side, bucketed by stop price; a triggered bucket is
        /// handed whole to the fill host.
        /// </summary>
        private sealed class StopOrders : IOrderHost
        {
            readonly IDom m_opposite_prices;
            readonly IDom m_my_prices;
            readonly IOrderHost m_order_filler;
            /// <summary>
            /// Buckets follow the ordering of the own-side book.
            /// </summary>
            readonly SortedDictionary<Price, List<OrderObject>> m_orders_by_price;
            /// <summary>
            /// Every stop order added and not yet removed, by ID.
            /// </summary>
            readonly Dictionary<int, OrderObject> m_stop_orders = new Dictionary<int, OrderObject>();
            /// <summary>
            /// Orders already handed to the fill host, so Remove can withdraw them there as well.
            /// </summary>
            readonly Dictionary<int, OrderObject> m_executing_orders = new Dictionary<int, OrderObject>();


            public StopOrders(IDom mOppositePrices, IOrderHost mOrderFiller, IDom mMyPrices)
            {
                m_opposite_prices = mOppositePrices;
                m_order_filler = mOrderFiller;
                m_my_prices = mMyPrices;
                m_orders_by_price = new SortedDictionary<Price, List<OrderObject>>(m_my_prices.Comparer);
            }

            
            public void Add(OrderObject order)
            {
                // Add throws for an ID that is already held.
                m_stop_orders.Add(order.OrderID, order);
                access_by_price(order).Add(order);
                TryExecute();
            }

            /// <summary>
            /// Triggers every bucket where comparing the opposite book's best price with the stop
            /// price gives 0 or less in the own-side ordering; an empty opposite book triggers
            /// nothing.
            /// </summary>
            public void TryExecute()
            {
                RTTick<Price>? best = m_opposite_prices.Best;
                if (!best.HasValue)
                    return;

                List<Price> to_delete = new List<Price>();
                List<OrderObject> ready_to_execute = new List<OrderObject>();


                Price best_price = best.Value.Price;
                foreach (KeyValuePair<Price, List<OrderObject>> p in m_orders_by_price)
                {
                    int comparison = m_orders_by_price.Comparer.Compare(best_price, p.Key);
                    if (0 >= comparison)
                    {
                        to_delete.Add(p.Key);
                        ready_to_execute.AddRange(p.Value);
                    }
                }
                // Buckets are removed before handing over, since adding to the fill host can fill
                // orders at once.
                foreach (Price del in to_delete)
                    m_orders_by_price.Remove(del);

                foreach (OrderObject order in ready_to_execute)
                {
                    // An order triggered again after a modification is recorded only once.
                    if (!m_executing_orders.ContainsKey(order.OrderID))
                        m_executing_orders.Add(order.OrderID, order);
                    m_order_filler.Add(order);
                }
            }

            /// <summary>
            /// A triggered order is withdrawn from the fill host too, then cleared from the stop
            /// tables.
            /// </summary>
            public void Remove(OrderObject order)
            {
                 OrderObject _order;
                 if (m_executing_orders.TryGetValue(order.OrderID, out _order))
                     m_order_filler.Remove(_order);   

                m_stop_orders.Remove(order.OrderID);
                remove_from_prices(order);
            }

            /// <summary>
            /// access_by_price recreates a missing bucket, which is then removed again as empty.
            /// </summary>
            private void remove_from_prices(OrderObject order)
            {
                List<OrderObject> _r_orders = access_by_price(order);
                _r_orders.RemoveAll(_1 => _1.OrderID == order.OrderID);
                if (_r_orders.Count == 0)
                    m_orders_by_price.Remove(Utils.MakePrice(order.Item.Symbol, order.Item.Info.StopPrice));
            }

            private List<OrderObject> access_by_price(OrderObject order)
            {
                Price my_price = Utils.MakePrice(order.Item.Symbol, order.Item.Info.StopPrice);

                if (!m_orders_by_price.ContainsKey(my_price))
                    return (m_orders_by_price[my_price] = new List<OrderObject>());

                return m_orders_by_price[my_price];
            }
        }

        /// <summary>
        /// Depth book as seen by the order hosts.
        /// </summary>
        internal interface IDom
        {
            int Count { get; }
            RTTick<Price>? Best { get; }
            List<RTTick<Price>> ToList();
            int Get(Price price);

            IComparer<Price> Comparer { get; }
            bool FillOrder(ref int contracts, out Price price);
            void OnOrderFilled(Price price, int contracts);
        }

        /// <summary>
        /// Host for one order type and side; select_host routes orders to it.
        /// </summary>
        private interface IOrderHost
        {
            void Add(OrderObject order);
            void Remove(OrderObject order);
        }

        /// <summary>
        /// One processor per symbol ID, created on the first order for that symbol; Disconnect
        /// disposes and clears them.
        /// </summary>
        readonly Dictionary<string, PerSymbolOrderProcessor> m_ProcessorBySymbol = new Dictionary<string, PerSymbolOrderProcessor>();

        /// <summary>
        /// A new comparer on each call; bids use the reversed form of the comparer the asks use.
        /// </summary>
        internal static IComparer<Price> BidsComparer
        {
            get { return new CComparerReverse<Price>(); }
        }
        internal static IComparer<Price> AsksComparer
        {
            get { return new CComparer<Price>(); }
        }


        /// <summary>
        /// Returns null when no processor exists yet for the symbol.
        /// </summary>
        internal PerSymbolOrderProcessor Processor(Instrument symbol)
        {
            PerSymbolOrderProcessor processor;
            lock (this)
                if (m_ProcessorBySymbol.TryGetValue(symbol.ID, out processor))
                    return processor;
            return null;
        }


        /// <summary>
        /// Asks the provider for the full symbol record and releases the given symbol straight
        /// after, returning the record's Info.
        /// </summary>
        internal Instrument supplementSymbolInfo(Instrument symbol)
        {
            Instrument _r_symbol = m_host.SymbolsProvider.Get(symbol).Info;
            m_host.SymbolsProvider.Release(symbol);
            return _r_symbol;
        }
        /// <summary>
        /// Symbol data with a zero big point value, price scale or min move is rejected; margin
        /// math multiplies by the big point value.
        /// </summary>
        internal bool isSymbolCorrect(Instrument symbol)
        {
            return symbol.Info.BigPointValue != 0 && symbol.Info.PriceScale != 0 && symbol.Info.MinMove != 0;
        }

        /// <summary>
        /// Builds a new channel after Stop or Dispose; with a channel already present it does
        /// nothing.
        /// </summary>
        public void Connect()
        {
            if (m_Channel != null)
                return;
            if (m_useSyncOrderPlacement)
                m_Channel = new ActiveObjectStub();
            else
                m_Channel = new ActiveObjectOnThread(true);
        }
    }
}
