/*
 * Tracks one open position per account and symbol as a first-in-first-out list of filled portions.
 * Fills on the same side as the first portion are appended. Opposite fills consume portions from
 * the front, realize profit, and any excess starts a reversed position. After each fill the net
 * size and average price are rebuilt from the portions, and open P/L and frozen or vested capital
 * are recomputed from the current exit quote. Positions listens for order state changes, routes
 * fills to the object keyed by account and symbol, creates objects on first fill, drops them when
 * flat, and raises change notifications. Quote events are handled on the host's channel, and test
 * helpers build a connected broker, orders and a stub symbol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ATPluginInterfaceInterop;

namespace PaperTrading.Engine
{

    [Serializable]
    sealed class PositionObject : IDisposable, IEntityAccessor<Position>
    {
        private readonly IBrokerHost m_host;
        private readonly ISymbolObject m_symbol;
        private readonly Position   m_item;
        private readonly Positions m_owner;

        #region FilledPortion
        /// <summary>
        /// One lot at a single price and side. Contracts is mutable so that a partial exit can
        /// shrink the front lot in place.
        /// </summary>
        private sealed class FilledPortion
        {
            public readonly double Price;
            public int   Contracts;
            public readonly bool   IsBuy;

            public FilledPortion( Order order)
            {
                // Uses the last fill price, and falls back to the average fill price when the last
                // price is zero or negative.
                Price = (order.LastFillPrice > 0) ? order.LastFillPrice : order.AvgFillPrice;
                Contracts = order.LastFilledContracts;
                IsBuy = order.IsBuy;
            }

            public FilledPortion(Position position)
            {
                Price = position.AvgPrice;
                Contracts = position.Contracts;
                IsBuy = position.IsLong;
            }

            public string TraceMsg
            {
                get { return "FilledPortion " + (IsBuy ? " Long " : " Short ") + Contracts + " avg=" + Price; }
            }
        }
        #endregion

        /// <summary>
        /// Every portion is on the same side: new ones are added only when the list is empty or
        /// they match the first portion's side.
        /// </summary>
        readonly List<FilledPortion> m_fills = new List<FilledPortion>();

        #region ctor
        /// <summary>
        /// With a host, it catches the symbol object and routes trade, ask and bid events to one
        /// handler. Dispose removes these and releases the symbol. Without a host, m_symbol stays
        /// null and capital is never recalculated.
        /// </summary>
        private PositionObject(IBrokerHost host, Positions mOwner, Position position)
        {
            m_host = host;
            m_owner = mOwner;

            m_item = position;

            if (m_host != null)
            {
                m_symbol = m_host.SymbolsProvider.Catch(m_item.Symbol);

                m_symbol.OnTrade += _OnTrade;
                m_symbol.OnAsk += _OnTrade;
                m_symbol.OnBid += _OnTrade;
            }
        }

        /// <summary>
        /// Applies the order only when it reports filled. Otherwise the new position starts with no
        /// portions.
        /// </summary>
        public PositionObject(IBrokerHost host, Order filled_order, Positions mOwner)
            : this(host, mOwner, new Position(filled_order.Symbol, filled_order.AccountName))
        {
            if (filled_order.IsFilled)
            {
                OnOrderFilled(filled_order);

                Trace.TraceInformation("PositionObject form Filled order Sym={0} Acc={1} OrderId={2} Order={3} Status={4} Filled={5} Avg={6} Last={7} ID={8}", Plugin.SymbolInfo.asString(filled_order.Symbol.Info), filled_order.AccountName, filled_order.OrderID, filled_order.Info.Type+""+ filled_order.Info.Action + " " + filled_order.Info.Category,
                    filled_order.Status, filled_order.FilledContracts, filled_order.AvgFillPrice, filled_order.LastFillPrice, filled_order.ID);
            }
        }

        /// <summary>
        /// A persisted non-flat position becomes a single portion at its stored average price, so
        /// later exits realize profit against that average.
        /// </summary>
        public PositionObject(IBrokerHost host, Position position, Positions mOwner)
            : this(host, mOwner, position)
        {
            if (!position.IsFlat)
            {
                FilledPortion fp = new FilledPortion(position);
                m_fills.Add(fp);

                Trace.TraceInformation("PositionObject create and add filled portion {0}", fp.TraceMsg);
            }
        }
        #endregion ctor
        
        /// <summary>
        /// Work is dropped while the host has no channel, as happens after StopAsyncChannel.
        /// </summary>
        private void DoAsync(IxteTo.ActiveObject.TVoidFunc _fun)
        {
            if (m_host.Channel != null)
                m_host.Channel.DoAsync(_fun);
        }

        /// <summary>
        /// Flat positions are skipped. Others recalculate on the channel and report the change to
        /// the owner.
        /// </summary>
        void _OnTrade(string Symbol, RTTick<double> tick)
        {
            DoAsync(() =>
            {
                if (!Item.IsFlat)
                {
                    recalc_open_pl();
                    Trace.Assert(!Item.IsFlat);
                    m_owner.changed(this);
                }
            });
        }

        /// <summary>
        /// Re-entrancy guard: a nested call returns at once without recalculating.
        /// </summary>
        private bool isProgress = false;
        private RTTick<double>? LastCalcPrice = new RTTick<double>?();
        
        private void recalc_open_pl()
        {
            if (isProgress)
                return;
            isProgress = true;
            if (IsFlat)
            {
                LastCalcPrice = null;
                m_item.LastCalcPrice = 0;
                m_item.OpenPL = 0;
                m_item.FreezeCapital = 0;
                m_item.VestedCapital = 0;
            }
            else if (m_host != null)
            {

                RTTick<double>? potential_exit_price = PotentialExitPrice;
                if (!LastCalcPrice.HasValue || !LastCalcPrice.Equals(potential_exit_price))
                {
                    LastCalcPrice = potential_exit_price;
                }

                if (potential_exit_price.HasValue)
                {
                    m_item.LastCalcPrice = potential_exit_price.Value.Price;
                    // Example: long 10 at average 100 with bid 103 and big point value 1 gives 10
                    // × 3 × 1 = 30. For a short the sign is flipped.
                    m_item.OpenPL = Item.Contracts * (potential_exit_price.Value.Price - Item.AvgPrice) * (Item.IsLong ? 1 : -1) * m_symbol.Info.Info.BigPointValue;
                }

                double margin = m_host.PersistentData.Margin.MarginFor(m_symbol.Info.Info);

                // Position might be from Native platform where margin is delegated to broker - handle this correctly. Margin will be 0 from NP, in that case we correct it to be 100%.
                // Additionally for short position with NP - for correct recalc it need to be 100% if we have  instrument with margin=0 (i.e. for stock)
                // NP return 0 - so need to check before calc PostionCents
                double needCap = m_item.Contracts * m_item.AvgPrice * m_symbol.Info.Info.BigPointValue;
                // A short needs full capital when the symbol's margin rate is 0, so the rate
                // becomes 1 (100%).
                if (!m_item.IsLong && needCap > 0 && margin == 0) margin = 1;
                    // Runs for every non-flat position. Example: 10 contracts at 100, big point
                    // value 1, margin 0.25 freezes 250. With margin 0 a long freezes nothing.
                    m_item.FreezeCapital = (margin == 0) ? 0 : needCap * margin;

                // protect from situation then short vested/freeze capital may be < 0
                if( ! m_item.IsLong && needCap>0 ) { needCap = -needCap;
                }

                // Capital counts as vested only when the margin rate is 0. A long of 10 at 100
                // with margin 0 vests 1000. A short at margin 0 was already raised to rate 1, so
                // it vests nothing.
                m_item.VestedCapital = (margin == 0) ? needCap : 0;

            }
            isProgress = false;
        }

        /// <summary>
        /// A long exits at the bid and a short at the ask. If that quote is missing the last trade
        /// is used, and without a symbol object the result is null.
        /// </summary>
        private RTTick<double>? PotentialExitPrice
        {
            get
            {
                if (m_symbol == null) return null;

                var _val = m_item.IsLong ?
                    m_symbol.LastBid :
                    m_symbol.LastAsk;

                if (_val == null)
                    _val = m_symbol.LastTrade;

                return _val;
            }
        }

        /// <summary>
        /// Clears the derived values, then rebuilds them from the portions. Example: buys of 10 at
        /// 100 and 5 at 106 give MP 15 and average (1000 + 530) / 15 = 102. A short's MP is
        /// negative, and an empty list gives MP 0 and average 0.
        /// </summary>
        private void actualize()
        {
            LastCalcPrice = null;
            m_item.LastCalcPrice = 0;
            m_item.OpenPL = 0;
            m_item.FreezeCapital = 0;
            m_item.VestedCapital = 0;

            Item.MP = m_fills.Sum(_1 => _1.Contracts);

            if (m_fills.Count > 0)
                Item.MP *= m_fills.First().IsBuy ? 1 : -1;

            Item.AvgPrice = (Item.MP != 0) ? m_fills.Sum(_1 => _1.Contracts * _1.Price) / Math.Abs(Item.MP) : 0;


            recalc_open_pl();

        }

        private volatile bool disposed = false;
        /// <summary>
        /// The volatile flag makes this run once. It balances the subscriptions and the Catch made
        /// in the private constructor.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (m_symbol != null)
            {
                m_symbol.OnTrade -= _OnTrade;
                m_symbol.OnAsk -= _OnTrade;
                m_symbol.OnBid -= _OnTrade;

                m_host.SymbolsProvider.Release(m_symbol.Info);
            }
        }

        #region IEntityAccessor<Position> Members

        public Position Item { get { return m_item; } }

        public bool IsFlat { get { return Item.IsFlat; } }

        public void Merge(Position _other)
        {
        }

        #endregion

        /// <summary>
        /// The contracts come from the order's last fill. A fill of zero contracts returns before
        /// ResetLastFill and actualize, leaving portions and derived values as they were.
        /// </summary>
        public void OnOrderFilled(Order filled_order)
        {
            System.Diagnostics.Trace.Assert(filled_order.IsFilled);
            LastCalcPrice = null;

            if (filled_order.IsFinalState)
            {
                //remove partial fills
                m_item.OnFilledOrder(filled_order.OrderID);
            }

            FilledPortion fill = new FilledPortion(filled_order);
            if (fill.Contracts == 0)
            {
                return;
            }

            if (m_fills.Count == 0)
            {
                m_fills.Add(fill);
                Trace.TraceInformation("OnOrderFilled PositionObject add first filled portion {0}", fill.TraceMsg);
            }
            else if (m_fills.First().IsBuy == filled_order.IsBuy)
            {
                m_fills.Add(fill);
                Trace.TraceInformation("OnOrderFilled PositionObject add new filled portion {0}", fill.TraceMsg);
            }
            else
            {
                Trace.TraceInformation("OnOrderFilled PositionObject ProcessExit {0}", fill.TraceMsg);

                double Profit = 0;
                int exit_contracts = fill.Contracts;
                // Example: long portions 10 at 100 and 5 at 106, sell 12 at 110. The first portion
                // gives 10 × 10 = 100 and is removed. The second gives 2 × 4 = 8 and keeps 3, so
                // Profit is 108.
                while (m_fills.Count > 0 && exit_contracts > 0)
                {
                    FilledPortion front_fill = m_fills.First();
                    double bpValue = 1;
                    if (m_symbol != null)
                    {
                        bpValue = m_symbol.Info.Info.BigPointValue;
                    }
                    // The sign comes from the position's side before this fill is applied, since
                    // actualize has not yet run.
                    double portion_profit = (fill.Price - front_fill.Price) * bpValue * (m_item.IsLong ? 1 : -1);

                    if (front_fill.Contracts > exit_contracts)
                    {
                        Trace.TraceInformation("OnOrderFilled PositionObject ProcessPartialExit {0}", fill.TraceMsg);
                        portion_profit *= exit_contracts;
                        front_fill.Contracts -= exit_contracts;
                        exit_contracts = 0;
                    }
                    else
                    {
                        portion_profit *= front_fill.Contracts;
                        exit_contracts -= front_fill.Contracts;
                        
                        Trace.TraceInformation("PositionObject pop_front");
                        m_fills.RemoveAt(0);
                    }
                    Profit += portion_profit;
                }

                if (m_owner != null)
                    m_owner.NotifyTrade(Profit, filled_order.Symbol.Info.SymbolCurrency, filled_order.AccountName);
                // Holds the profit of this exit only, not a running total.
                m_item.RealizedPL = Profit;

                // Contracts left after every portion is used reverse the position. Selling 20
                // against a long of 15 leaves a short portion of 5 at the fill price.
                if (0 < exit_contracts)
                {
                    fill.Contracts = exit_contracts;
                    Trace.Assert(m_fills.Count == 0);
                    m_fills.Add(fill);
                    Trace.TraceInformation("OnOrderFilled PositionObject add reverse filled portion {0}", fill.TraceMsg);
                }
            }

            // The order's last-fill data is cleared once it has been folded into the portions,
            // then the derived values are rebuilt.
            filled_order.ResetLastFill();
            actualize();

            Trace.TraceInformation("OnOrderFilled PositionObject result= MP={0} Avg={1}", Item.MP, Item.AvgPrice);
        }
    }

    sealed class Positions : CollectionItems<Position, PositionObject>, IPositions, IQueryProcessor
    {

        private readonly IBrokerHost m_host;

        public event TOnTrade OnTrade = delegate { };

        public event TOnPosition OnPosition = delegate { };

        /// <summary>
        /// Subscribes to the host's order state events, so the host's Orders must already exist.
        /// Dispose unsubscribes.
        /// </summary>
        public Positions(IBrokerHost mHost) : base(null)
        {
            m_host = mHost;
            m_host.Orders.OnOrderState += Order_Changed;
        }

        /// <summary>
        /// Unfilled orders are ignored. A filled order goes to the position keyed by its account
        /// and symbol. When that position turns flat it is disposed, announced, and removed.
        /// Otherwise it is announced as changed. With no position yet, one is created from the
        /// order, added, and then announced.
        /// </summary>
        private void Order_Changed(Order order)
        {
            if (!order.IsFilled)
                return;

            string id = Position.MakeID(order.AccountName, order.Symbol.ID);

            PositionObject p_obj;
            if (TryGetByID(id, out p_obj))
            {
                p_obj.OnOrderFilled(order);

                if (p_obj.IsFlat)
                {
                    System.Diagnostics.Trace.TraceInformation("Positions_Changed ({3}) _removed from Order_Changed {0} id={1} filled_qty={2}", order.IsBuy ? "Buy" : "Sell", order.ID, order.FilledContracts, p_obj.Item.MP);
                    p_obj.Dispose();
                    this.OnPosition(p_obj.Item);
                    _removed(new[] { p_obj.Item });
                    
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("Positions_Changed ({3}) _changed from Order_Changed {0} id={1} filled_qty={2}", order.IsBuy?"Buy":"Sell", order.ID, order.FilledContracts, p_obj.Item.MP);
                    this.OnPosition(p_obj.Item);
                    _changed(new[] { p_obj.Item });
                }

            }
            else
            {
                var _pos = new PositionObject(m_host, order, this);
                System.Diagnostics.Trace.TraceInformation("Positions_Changed ({3}) _added_or_changed from Order_Changed {0} id={1} filled_qty={2}", order.IsBuy?"Buy":"Sell", order.ID, order.FilledContracts, _pos.Item.MP);
                _added_or_changed(new[] { _pos });
                this.OnPosition(_pos.Item);
            }
        }

        public override void Dispose()
        {
            m_host.Orders.OnOrderState -= Order_Changed;

            base.Dispose();
        }

        /// <summary>
        /// Keys are copied first so entries can be removed during the loop. Removal here raises no
        /// OnPosition or removal notifications.
        /// </summary>
        public void Clear(string Account)
        {
            string[] _keys = new string[m_entities.Count];
            m_entities.Keys.CopyTo(_keys, 0);
            foreach (string s in _keys)
            {
                if (m_entities[s].Item.AccountName == Account)
                {
                    m_entities[s].Dispose();
                    m_entities.Remove(s);
                }
            }
        }

        /// <summary>
        /// Called from the quote handler on the channel, after open P/L has been recalculated.
        /// </summary>
        internal void changed(PositionObject positionObject)
        {
            OnPosition(positionObject.Item);
            _changed(new[] { positionObject.Item });
        }

        /// <summary>
        /// Each persisted position is wrapped in a new object. With no persisted data or positions,
        /// nothing is added.
        /// </summary>
        void IQueryProcessor.RequestUpdates()
        {
            if (m_host.PersistentData != null && m_host.PersistentData.Positions != null)
            {
                foreach (Position p in m_host.PersistentData.Positions)
                { 
                    _added_or_changed(new[] { new PositionObject(m_host, p, this) });
                }
            }
        }

        /// <summary>
        /// The profit is in the symbol's currency, as passed by OnOrderFilled.
        /// </summary>
        public void NotifyTrade(double Profit, MTPA_MCSymbolCurrency curr, string Account)
        {
            OnTrade(Profit, curr, Account);
        }
    }

    namespace Tests
    {
        public class TestData
        {
            public const string s_acc = "test_account1";
            public const string s_datafeed_name = "some_feed";

            /// <summary>
            /// A stock with big point value 1, so P/L in tests is the price difference times
            /// contracts.
            /// </summary>
            internal readonly static Instrument s_instr = new Instrument(new MTPA_MCSymbolInfo2
            {
                SymbolName = "GOOG"
                ,
                SymbolCategory = MTPA_MCSymbolCategories.MTPAMCSC_Stock
                ,
                SymbolExchange = "NASDAQ"
                ,
                PriceScale = 0.01
                ,
                BigPointValue = 1
                ,
                MinMove = 1
            });

            public class DataFeedProviderMock : IDataFeedProvider
            {
                public DataFeedProviderMock(string _DataFeed)
                {
                    this.DataFeed = _DataFeed;
                }

                #region IDataFeedProvider Members

                public string DataFeed { get; private set; }

                #endregion
            }

            /// <summary>
            /// Reference counting is kept in memory, and Dispose does nothing, so tests can check
            /// Catch and Release balance.
            /// </summary>
            sealed class SymbolObjectTest : SymbolObjectBase
            {
                /// <summary>
                /// The registration counts as the reference the test releases at its end.
                /// </summary>
                int RefCount = 1;

                public SymbolObjectTest()
                    : base(s_instr, new DataFeedProviderMock(s_datafeed_name), new MockBrokerHost(true))
                {
                }

                public override void Catch()
                {
                    ++RefCount;
                }

                public override int AddRef()
                {
                    return ++RefCount;
                }

                public override int Release()
                {
                    return --RefCount;
                }

                public override void Dispose()
                {
                }
            }

            /// <summary>
            /// Each access builds a new symbol object with its own count.
            /// </summary>
            internal static SymbolObjectBase DefaultSymbol { get { return new SymbolObjectTest(); } }

            public static Order MakeOrder(MTPA_OrdrActn _action, MTPA_OrdrCtgry category, int Contracts)
            {
                return new Order(s_instr,
                    new MTPA_SOrder3
                    {
                        Action = _action,
                        Quantity = Contracts,
                        Category = category,
                        Type = MTPA_OrdrType.MTPAOT_Market
                    },
                    1,
                    s_acc);
            }

            /// <summary>
            /// Passes the same contract count and price to both pairs of SetFilled arguments, so
            /// the order looks like one fill at that price.
            /// </summary>
            public static Order MakeFilledOrder(MTPA_OrdrActn _action, int orderQty, int filledContracts, double lastFillPrice)
            {
                var _o = MakeOrder(_action, MTPA_OrdrCtgry.MTPAOC_Regular, orderQty);
                _o.SetFilled(filledContracts , lastFillPrice, filledContracts, lastFillPrice);
                return _o;
            }

            /// <summary>
            /// A broker as the host gets one: connected (to the profile named), with the test
            /// account funded and no communication delay.
            /// </summary>
            internal static Broker ConnectedBroker(string profile = s_datafeed_name)
            {
                var broker = (Broker)Factory.CreateForTests(new DataFeedProviderMock(s_datafeed_name));
                // Connect must come first, because the AccountInfo and ExecutionSettings setters
                // write into persisted data that exists only after Connect.
                broker.Connect(profile);
                broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "USD", Balance = 1000000 } });
                broker.ExecutionSettings = ExecutionSettingsSerializer.Serialize(new ExecutionSettings());
                return broker;
            }

        }
    }
}
