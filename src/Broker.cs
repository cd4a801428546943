/*
 * Builds a paper-trading broker from a data feed provider: symbols, orders, positions and accounts
 * each get this broker as their host, and an orders processor does the order work. Connect loads
 * persisted state for a data ID. A real, non-native connection also starts the orders processor
 * and the async channel. A native connection only asks positions and orders to request updates.
 * Disconnect stops that processing, flushes current positions and orders into the persisted data
 * and saves it, then clears every collection. StopOut places closing orders to recover negative
 * free margin, and three string properties expose accounts and settings, filled from defaults when
 * missing.
 */
using System;
using System.Linq;
using IxteTo.ActiveObject;
using ATPluginInterfaceInterop;

namespace PaperTrading.Engine
{
    [Serializable]
    sealed class Broker : IBrokerHost, IBroker, IDisposable
    {
        /// <summary>
        /// Each collection is built in the constructor with this broker as host, and it reaches the
        /// others only through this broker's IBrokerHost members.
        /// </summary>
        private readonly Accounts    m_accounts ;
        private readonly Positions   m_positions;
        private readonly Orders      m_orders   ;
        private readonly Symbols     m_symbols  ;

        private readonly OrdersProcessor   m_OrdersProcessor;

        private readonly SymbolsProviderProxy m_symbol_provider_proxy;

        /// <summary>
        /// Chooses the channel type: true gives an ActiveObjectStub, false an
        /// ActiveObjectOnWindowMessages.
        /// </summary>
        private bool m_useSyncActions;

        /// <summary>
        /// Data stays null until Connect calls Init, so Flush, Clear and PersistentData see nothing
        /// before the first Connect.
        /// </summary>
        private readonly PersistentDataHolder m_persist_holder = new PersistentDataHolder();

        /// <summary>
        /// Disposed with the broker and restarted by the single-argument Connect before each
        /// connection.
        /// </summary>
        private CurrencyConverterProxy.CurrConverterProxy m_converter = new CurrencyConverterProxy.CurrConverterProxy();
        public CurrencyConverterProxy.CurrConverterProxy Converter { get { return m_converter; } }

        public Broker (IDataFeedProvider Provider) :
            this(Provider, false)

        {
        }
        /// <summary>
        /// The channel is started before any collection is built, so Channel is already non-null
        /// when positions first schedule async work.
        /// </summary>
        public Broker(IDataFeedProvider Provider, bool useSyncActions)
        {
            m_useSyncActions = useSyncActions;

            StartAsyncChannel();

            m_symbols = new Symbols  (Provider, this);
            m_orders    = new Orders     (this);
            // Positions subscribes to Orders.OnOrderState through this host in its constructor, so
            // m_orders must be created before this line.
            m_positions = new Positions  (this);
            m_accounts  = new Accounts (this);
            m_OrdersProcessor = new OrdersProcessor(this, useSyncActions);

            m_symbol_provider_proxy = new SymbolsProviderProxy( m_symbols);
        }

        internal OrdersProcessor OrdersProcessor { get { return m_OrdersProcessor; } }

        private volatile bool disposed = false;
        /// <summary>
        /// The volatile flag turns repeat calls into no-ops. The orders processor is disposed
        /// before the collections it works on, and the channel is stopped last.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;

            m_OrdersProcessor.Dispose();

            m_symbols.Dispose();

            m_positions.Dispose();
            m_orders.Dispose();
            m_accounts.Dispose();

            m_converter.Dispose();

            StopAsyncChannel();
        }

        /// <summary>
        /// Restarts currency conversion, then connects as a real, non-native session.
        /// </summary>
        public void Connect(string dataID)
        {
            Converter.Restart();
            Connect( dataID, false, true);
        }

        /// <summary>
        /// Does nothing while a channel exists. It only builds a new one after StopAsyncChannel has
        /// set Channel to null, as Disconnect does.
        /// </summary>
        private void StartAsyncChannel()
        {
            if (Channel != null)
                return;

            if (m_useSyncActions)
                Channel = new ActiveObjectStub();
            else
                Channel = new ActiveObjectOnWindowMessages(true);
        }

        private bool isRealConnection = false;
        /// <summary>
        /// Persistence is initialised for every kind of connection. With real false nothing else
        /// starts. With bNative true, positions and orders only request updates, and neither the
        /// orders processor nor the channel is started.
        /// </summary>
        public void Connect(string dataID, bool bNative, bool real)
        {
            m_persist_holder.Init(dataID);

            isRealConnection = real;

            if( isRealConnection )
            {
                if (bNative)
                {
                    Positions.RequestUpdates();
                    Orders.RequestUpdates();
                    return;
                }
                
                m_OrdersProcessor.Connect();

                StartAsyncChannel();
            }
            
        }

        /// <summary>
        /// A channel that exists but is not active is left in place.
        /// </summary>
        private void StopAsyncChannel()
        {
            if (Channel != null && Channel.IsActive)
            {
                Channel.Stop();
                Channel.Dispose();
                Channel = null;       
            }
        }

        /// <summary>
        /// On a real connection, partially filled orders are completed before the current positions
        /// and orders are copied into the persisted data. Otherwise only the data already held is
        /// saved. Before Connect nothing happens.
        /// </summary>
        public void Flush()
        {

            if (m_persist_holder.Data != null)
            {
                if( isRealConnection)
                {
                    m_OrdersProcessor.CompletePartialFilledOrders();
                    m_persist_holder.Data.Positions = Positions.Items;
                    m_persist_holder.Data.Orders = Orders.Items;
                }

                m_persist_holder.SaveState();
            }
        }

        /// <summary>
        /// Removes the account only from the persisted data and leaves the live collections
        /// unchanged. Before Connect it does nothing.
        /// </summary>
        public void Clear(string account_name)
        {
            if (m_persist_holder.Data != null)
            {
                m_persist_holder.Data.ClearAccount(account_name);
            }
        }

        /// <summary>
        /// On a real connection the channel and orders processor are stopped before Flush, so
        /// queued quote work and order processing end before positions and orders are copied. The
        /// processor is disconnected only after the state is saved.
        /// </summary>
        public void Disconnect()
        {
            if (isRealConnection)
            {
                StopAsyncChannel();
                m_OrdersProcessor.Stop();
            }
            
            Flush();
            
            if (isRealConnection)
                m_OrdersProcessor.Disconnect();

            m_accounts.Clear();
            m_positions.Clear();
            m_orders.Clear();

            m_symbols.Clear();
            isRealConnection = false;
        }

        #region IBroker Members

        public IAccounts Accounts { get { return m_accounts; } }

        public IPositions Positions { get { return m_positions; } }

        public IOrders Orders { get { return m_orders; } }

        public ISymbolsProviderProxy SymbolDataProvider { get { return m_symbol_provider_proxy; } }

        /// <summary>
        /// Orders placed through this overload are always non-native.
        /// </summary>
        public int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order)
        {
            return PlaceOrder(Symbol, Account, _order, false);
        }
        public int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, bool bNative)
        {
            return m_OrdersProcessor.PlaceOrder(Symbol, Account, _order, bNative);
        }

        public int ResumeOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, int ID)
        {
            return m_OrdersProcessor.ResumeOrder(Symbol, Account, _order, ID);
        }

        private void PlaceOrderSync(Instrument Symbol, string Account, MTPA_SOrder3 _order)
        {
            m_OrdersProcessor.PlaceOrderSync( Symbol, Account, _order);
        }

        public void ModifyOrder(int id, MTPA_SOrder3 _order, MTPA_ModifiableOrderFields fFields)
        {
            m_OrdersProcessor.ModifyOrder( id, _order, fFields);
        }

        public void CancelOrder(int id)
        {
            m_OrdersProcessor.CancelOrder( id);
        }

        /// <summary>
        /// Works through positions, closing margin-holding ones until the deficit is covered.
        /// Example: FreeMargin -500 gives negative 500. A position freezing 300 (in account
        /// currency) is closed whole, leaving 200. A position freezing 1000 over 10 contracts costs
        /// 100 per contract, so 5 contracts are sold and negative reaches 0, which ends the loop at
        /// the next position.
        /// </summary>
        public void StopOut(Account account)
        {
            double negative = -account.FreeMargin; // need position to relieve margin

            string log_msg = Resource.NoMarginForAccount + "\"" + account.ID + "\"";
            OrdersAcceptor.OnOrderMessage(-1, log_msg);

            foreach (Position p in Positions)
            {
                if (negative <= 0)
                    break;

                // Positions that already have close-position orders are skipped, so a repeat call
                // does not close them twice.
                if (p.IsMarginal && !p.ContainCPOrders())
                {
                    // Stops altogether once the account holds no frozen capital or its free margin
                    // is positive.
                    if (account.FreezeCapital <= 0 || account.FreeMargin > 0)
                        return;
                    
                    var anti_order = p.ClosePositionOrder;

                    // reject entry orders...
                    m_OrdersProcessor.RejectEntries(account,p);
                    
                    // Frozen capital is in the symbol's currency, and converting it makes it
                    // comparable with the deficit in account currency.
                    double would_liberate = Converter.convert(p.SymbolCurrencyCode, account.CurrencyCode, p.FreezeCapital);

                    log_msg = Resource.NoMarginForPostion + p.MP + Resource.contracts + p.Symbol.Info.SymbolName + Resource.onAccount + account.ID;
                    OrdersAcceptor.OnOrderMessage(-1, log_msg );


                    if (negative >= would_liberate)
                    {   // put big order for whole position
                        negative -= would_liberate;
                        int id = this.PlaceOrder(p.Symbol, account.ID, anti_order, true);
                        p.AddClosePosition(id);
                    }
                    else
                    {   // put small order  for part of position
                        
                        double cost_one = would_liberate / p.Contracts;

                        // The quantity is rounded down but never below 1. With negative 50 and
                        // cost_one 100 it is raised to 1, negative becomes -50, and the loop ends.
                        anti_order.Quantity = (int)(negative / cost_one);
                        if (anti_order.Quantity < 1)
                            anti_order.Quantity = 1;
                        negative -= cost_one * anti_order.Quantity;

                        int id = this.PlaceOrder(p.Symbol, account.ID, anti_order, true);
                        p.AddClosePosition(id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh holder with default data on every access. It is used only to fill
        /// sections that are missing.
        /// </summary>
        PersistentData _defaultData
        {
            get
            {
                PersistentDataHolder holder = new PersistentDataHolder();
                holder.InitDefault();
                return holder.Data;
            }
        }

        /// <summary>
        /// The getter fills missing accounts from defaults and serializes only name, currency and
        /// balance. The setter replaces every account and derives CurrencyCode from the currency
        /// string. Both need PersistentData, which exists only after Connect.
        /// </summary>
        public string AccountInfo
        {
            get
            {
                if( this.PersistentData.Accounts == null )
                { 
                    this.PersistentData.Accounts = this._defaultData.Accounts;
                }
                return AccountsInfoSerializer.Serialize(this.PersistentData.Accounts.Select
                    (
                        acc => new AccountInfo
                        {
                            Name = acc.Name,
                            Currency = acc.Currency,
                            Balance = acc.Balance

                        }
                    ).ToArray() );
            }
            set
            {
                AccountInfo[] accs = AccountsInfoSerializer.Deserialize(value);
                this.PersistentData.Accounts = accs.Select(acc => new Account
                {
                    Name = acc.Name,
                    Balance = acc.Balance,
                    Currency = acc.Currency,
                    CurrencyCode = Utils.CurrencyCodeFromString(acc.Currency)

                }).ToArray();
            }
        }

        /// <summary>
        /// Missing settings are replaced by defaults on read, and the setter replaces the whole
        /// settings object.
        /// </summary>
        public string ExecutionSettings
        {
            get
            {
                if (this.PersistentData.Settings == null)
                {
                    this.PersistentData.Settings = this._defaultData.Settings;
                }
                return ExecutionSettingsSerializer.Serialize(this.PersistentData.Settings);
            }
            set
            {
                this.PersistentData.Settings = ExecutionSettingsSerializer.Deserialize(value);
            }
        }

        /// <summary>
        /// Margin settings supply the per-symbol margin rate that positions use for frozen and
        /// vested capital, and missing ones are defaulted on read.
        /// </summary>
        public string MarginSettings
        {
            get
            {
                if (this.PersistentData.Margin == null)
                {
                    this.PersistentData.Margin = this._defaultData.Margin;
                }
                return MarginSettingsSerializer.Serialize(this.PersistentData.Margin);
            }
            set
            {
                this.PersistentData.Margin = MarginSettingsSerializer.Deserialize(value);
            }
        }
        #endregion
        #region IBrokerHost Members

        public ISymbolsProvider SymbolsProvider { get { return m_symbols; } }

        public IOrderAcceptor OrdersAcceptor { get { return m_orders; } }

        /// <summary>
        /// Null after StopAsyncChannel; callers such as positions skip async work while it is null.
        /// </summary>
        public ActiveObject Channel { get; private set; }

        /// <summary>
        /// Null until Connect has initialised the holder.
        /// </summary>
        public IPersistentData PersistentData
        {
            get { return m_persist_holder.Data; }
        }

        #endregion
    }
}
