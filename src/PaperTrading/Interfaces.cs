/*
 * Defines the contracts between a host platform, the broker and the engine's internal parts. The
 * public region is what a host such as the example program drives: IBroker, with its Accounts,
 * Positions, Orders and SymbolDataProvider members, each raising events and refreshed on request
 * through RequestUpdates. The engine region declares what the broker's parts call on one another:
 * symbol objects with AddRef and Release, storage of accounts, positions, orders and settings, the
 * order acceptor and margin checker, and IBrokerHost. IBrokerHost extends IBroker with the
 * channel, converter and symbol provider that those parts share.
 */
using System;
using System.Collections.Generic;
using ATPluginInterfaceInterop;
using IxteTo.ActiveObject;

namespace PaperTrading
{
    #region collection plumbing

    /// <summary>
    /// Entities are keyed by a string: an Account by its Name, an Order by its OrderID as text, a
    /// Position by account@symbol ID.
    /// </summary>
    public interface IEntity<T>
    {
        string ID { get; }
    }

    /// <summary>
    /// AccountObject is one such holder: its Merge replaces the held snapshot with the newer one.
    /// </summary>
    public interface IEntityAccessor<T>
    {
        T Item { get; }
        void Merge(T other);
    }

    public interface IEntityHost<T>
    {
        void Changed(T item);
    }

    public interface IProcessingCtx
    {
        void Async(Action action);
    }

    public interface IQueryProcessor
    {
        void RequestUpdates();
    }

    #endregion collection plumbing

    #region what the host sees

    /// <summary>
    /// Items returns an array, so a caller gets a snapshot that later changes do not alter.
    /// </summary>
    public interface IAccounts : IEnumerable<Account>, IQueryProcessor
    {
        Account[] Items { get; }
        Account AccountPerformance(string acc_name);
        bool Contain(string acc_name);
        event TItemsChanged<Account> Changed;
    }

    public interface IPositions : IEnumerable<Position>, IQueryProcessor
    {
        Position[] Items { get; }
        event TItemsChanged<Position> Changed;
        event TOnPosition OnPosition;
        event TOnTrade OnTrade;
    }

    public interface IOrders : IEnumerable<Order>, IQueryProcessor
    {
        Order[] Items { get; }
        event TItemsChanged<Order> Changed;
        event TOnOrderState OnOrderState;
        event TOnOrderMessage OnMessage;
        bool ContainMarketOrder(string account_id);
    }

    public interface ISymbolsProviderProxy
    {
        void Subscribe(string symbol);
        void Unsubscribe(string symbol);
        void UnsubscribeAll();
        event RTTick OnTrade;
        event RTTick OnAsk;
        event RTTick OnBid;
    }

    public interface IDataFeedProvider
    {
        string DataFeed { get; }
    }

    public interface IDataSource : IDisposable
    {
        string[] DataFeedsList { get; }
    }

    /// <summary>
    /// The broker as the host platform drives it.
    /// </summary>
    public interface IBroker
    {
        /// <summary>
        /// The example passes its profile word here. Its "native" form calls the three-argument
        /// overload with both flags set to true.
        /// </summary>
        void Connect(string dataID);
        void Connect(string dataID, bool bNative, bool real);
        void Disconnect();
        void Flush();
        void Clear(string account_name);

        IAccounts Accounts { get; }
        IPositions Positions { get; }
        IOrders Orders { get; }
        ISymbolsProviderProxy SymbolDataProvider { get; }

        /// <summary>
        /// The returned id is the one the example prints and later passes to ModifyOrder and
        /// CancelOrder.
        /// </summary>
        int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order);
        int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, bool bNative);
        void ModifyOrder(int id, MTPA_SOrder3 _order, MTPA_ModifiableOrderFields fFields);
        void CancelOrder(int id);
        void StopOut(Account account);

        /// <summary>
        /// These three properties carry XML text written by the serializers in Settings.cs. Setting
        /// one replaces the whole value, as the example does for the account list.
        /// </summary>
        string AccountInfo { get; set; }
        string ExecutionSettings { get; set; }
        string MarginSettings { get; set; }
    }

    #endregion what the host sees
}

namespace PaperTrading.Engine
{
    internal interface ISymbolObject
    {
        Instrument Info { get; }
        string SymbolName { get; set; }

        RTTick<double>? LastTrade { get; }
        RTTick<double>? LastAsk { get; }
        RTTick<double>? LastBid { get; }

        event TRealTime OnTrade;
        event TRealTime OnAsk;
        event TRealTime OnBid;

        void Catch();
        int AddRef();
        int Release();
    }

    internal interface ISymbolsProvider : IDisposable
    {
        string DataFeed { get; }
        ISymbolObject Catch(Instrument _instrument);
        ISymbolObject Get(Instrument _instrument);
        void Release(Instrument _instrument);
        void ReleaseAllInstruments();
    }

    internal interface IPersistentData
    {
        Account[] Accounts { get; set; }
        Position[] Positions { get; set; }
        Order[] Orders { get; set; }
        ExecutionSettings Settings { get; set; }
        MarginSettings Margin { get; set; }
        void ClearAccount(string name);
    }

    internal interface IOrderAcceptor
    {
        void OrderStateChanged(OrderObject order);
        void OnOrderMessage(int trader, string msg);
        void OnCurrencyConverterNotAccepted();
    }

    internal interface IMarginChecker
    {
        bool CheckMarginForFill(double price, OrderObject order, out int max_fill_contracts);
        bool CheckMarginForOrder(OrderObject order, out string msg);
        void OrderStateChanged(OrderObject order);
        void OrderMessage(OrderObject order, string msg);
        void RejectOrder(OrderObject order, string msg);
    }

    /// <summary>
    /// What the engine's parts call on the broker that owns them.
    /// </summary>
    internal interface IBrokerHost : IBroker, IDisposable
    {
        int ResumeOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, int ID);
        ISymbolsProvider SymbolsProvider { get; }
        IOrderAcceptor OrdersAcceptor { get; }
        ActiveObject Channel { get; }
        IPersistentData PersistentData { get; }
        CurrencyConverterProxy.CurrConverterProxy Converter { get; }
    }
}
