/*
 * Exercises the paper-trading order engine: one test drives the depth-of-market diff directly, and
 * the rest place, modify and cancel orders through a connected broker and check fills as quotes
 * arrive. Each broker test registers the shared instrument and hooks Orders.Changed to keep the
 * first order of the latest event. It then pushes bids, asks and trades by assigning LastBid,
 * LastAsk and LastTrade on the symbol and asserts right after, so fills are expected to be raised
 * inside those setters. The expected limit fills follow one pattern: an order placed where lots
 * were already quoted gets the tick's size minus those lots, while one placed before the level
 * appeared gets the whole tick.
 */
using System.Collections.Generic;
using System.Linq;
using PowerLanguage;
using NUnit.Framework;
using ATPluginInterfaceInterop;

namespace PaperTrading.Engine.Tests
{
  /// <summary>
  /// Inherits s_instr, s_acc, DefaultSymbol, MakeOrder and ConnectedBroker from TestData; the tests
  /// share that instrument and account.
  /// </summary>
  [TestFixture]
  public class OrdersProcessorTests : TestData
  {
    /// <summary>
    /// Checks that DOM.Update reports per-price size changes rather than whole levels: going from
    /// 10x1, 11x2, 12x1 to 10x2, 11x1 yields added 10x1 (1 to 2), removed 11x1 (2 to 1) and removed
    /// 12x1 (level gone).
    /// </summary>
    [Test]
    public void DOMTest()
    {
      // Built with the asks comparer; the level order that ToList returns must match the order the
      // ticks are given in below.
      var _dom = new OrdersProcessor.PerSymbolOrderProcessor.DOM(OrdersProcessor.AsksComparer);
      List<RTTick<Price>> _added, _removed;
      var _rtdom = make_dom(new RTTick<double>(10, 1), new RTTick<double>(11, 2), new RTTick<double>(12, 1));
      // From an empty book every incoming level is new, so all three land in _added unchanged and
      // nothing is removed.
      _dom.Update(_rtdom, out _added, out _removed);
      Assert.IsNotNull(_added); 
      Assert.IsNotNull(_removed);
      Assert.AreEqual(3, _added.Count); 
      Assert.AreEqual(0, _removed.Count);
      // NUnit compares the two lists element by element, so both the levels and their order must
      // match.
      Assert.AreEqual(_rtdom, _added);
      Assert.AreEqual(_rtdom, _dom.ToList());

      _rtdom = make_dom(new RTTick<double>(10, 2), new RTTick<double>(11, 1));
      // The second snapshot replaces the first; levels are matched by price and only the size
      // differences are reported.
      _dom.Update(_rtdom, out _added, out _removed);
      Assert.AreEqual(1, _added.Count);
      Assert.AreEqual(2, _removed.Count);
      // Count is levels, not lots: 10 and 11 remain, 12 is gone.
      Assert.AreEqual(2, _dom.Count);

      // Level 10 grew from 1 to 2, so the gain of 1 is reported as an added tick of size 1 at 10.
      Assert.AreEqual(Utils.Convert(new RTTick<double>(10, 1), s_instr), _added[0]);
      // Removed entries come out in price order: 11 lost one of its two lots, then 12 lost its
      // only lot.
      Assert.AreEqual(Utils.Convert(new RTTick<double>(11, 1), s_instr), _removed[0]);
      Assert.AreEqual(Utils.Convert(new RTTick<double>(12, 1), s_instr), _removed[1]);

      // After the update the book holds exactly the latest snapshot, not a sum of the two.
      Assert.AreEqual(_rtdom, _dom.ToList());
    }

    /// <summary>
    /// Converts double-priced ticks to Price ticks for s_instr, the form DOM.Update takes and
    /// reports.
    /// </summary>
    static List<RTTick<Price>> make_dom(params RTTick<double>[] _levels)
    {
      return _levels.Select(_1 => Utils.Convert(_1, s_instr)).ToList();
    }


    /// <summary>
    /// Walks one buy and one sell limit order through the per-symbol bid and ask books, partial
    /// fills by trades, and a cancel after a partial fill.
    /// </summary>
    [Test]
    public void MarketDepthTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        // Keeps only the first order of each Changed event; later asserts read whichever order
        // changed last.
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };
        // A trade before any order or quote; the book checks below show it adds no level.
        _symbol.LastTrade = new RTTick<double>(10, 1);
        // Buy 10 at limit 9, below the last trade of 10, so it rests as Working.
        var _order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info; 
        _order.LimitPrice = 9;
        int _id1 = _broker.PlaceOrder(s_instr, s_acc, _order);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);

        var _processor = _broker.OrdersProcessor.Processor(_symbol.Info);
        
        // These are live views: their counts change below as quotes are assigned, without fetching
        // the books again.
        var _bids = _processor.BuyLimits.Dom;
        var _asks = _processor.SellLimits.Dom;
        Assert.AreEqual(0, _bids.Count);
        Assert.AreEqual(0, _asks.Count);

        // Assigning a bid updates only the bid book; the ask book stays empty until an ask is set.
        _symbol.LastBid = new RTTick<double>(9, 2);

        Assert.AreEqual(1, _bids.Count);
        Assert.AreEqual(0, _asks.Count);
        Assert.AreEqual(Utils.Convert(_symbol.LastBid.Value, _symbol.Info), _bids.ToList()[0]);

        _symbol.LastAsk = new RTTick<double>(11, 2);

        Assert.AreEqual(1, _bids.Count);
        Assert.AreEqual(1, _asks.Count);
        Assert.AreEqual(Utils.Convert(_symbol.LastAsk.Value, _symbol.Info), _asks.ToList()[0]);

        // The 9x5 trade reaches the limit; the order was placed before any bid existed at 9, so it
        // takes all 5 lots. The status after this fill event is Filled with 5 of 10 done;
        // PartFilled appears only after a cancel, as below.
        _symbol.LastTrade = new RTTick<double>(9, 5);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(5, _order_status.FilledContracts);
        Assert.AreEqual(9, _order_status.AvgFillPrice);

        // A trade through the limit fills at the trade price: average = (5*9 + 1*8) / 6 = 8.833,
        // checked as 883 after scaling by 100 and truncating to int.
        _symbol.LastTrade = new RTTick<double>(8, 1);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(6, _order_status.FilledContracts);
        Assert.AreEqual(883, (int)(100 * _order_status.AvgFillPrice));
        
        // Sell 10 at limit 11, the price where the 11x2 ask already sits.
        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Sell, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order2.LimitPrice = 11;
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // Of the 5 lots traded at 11, the 2 quoted there before the order come first, leaving 3
        // for it.
        _symbol.LastTrade = new RTTick<double>(11, 5);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(3, _order_status.FilledContracts);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        // Cancel
        _broker.CancelOrder(_id2);
        // Cancelling a partly filled order leaves it PartFilled with its fill count and average
        // price intact.
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_PartFilled, _order_status.Status);
        Assert.AreEqual(3, _order_status.FilledContracts);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        // Release pairs with RegisterSymbol above; the using block then disposes the broker.
        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Shows a resting buy limit filled by an ask that comes down to its price, not only by a
    /// trade, and that a cancelled order's info can be placed again under a new ID.
    /// </summary>
    [Test]
    public void ExecutionByOppositeTick()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };
        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order1.LimitPrice = 9;
        int _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // Cancelling a Working order with no fills yields Canceled rather than PartFilled.
        _broker.CancelOrder(_id1);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Canceled, _order_status.Status);
        // Bid 9x2 is quoted before the order is placed again, so those 2 lots are ahead of it at
        // 9.
        _symbol.LastBid = new RTTick<double>(9,2);
        // The same order info placed again gets a fresh ID; the cancelled ID is not reused.
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreNotEqual(_id1, _id2);
        _id1 = _id2;
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);

        // An ask of 10 is above the limit of 9, so nothing fills.
        _symbol.LastAsk = new RTTick<double>(10,2);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // An ask at 9 meets the limit: of its 3 lots, 2 go to the bids ahead, so the order fills 1
        // at 9.
        _symbol.LastAsk = new RTTick<double>(9, 3);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(1, _order_status.FilledContracts);
        Assert.AreEqual(9, _order_status.AvgFillPrice);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Checks that orders placed into an existing book wait behind the lots already at their price,
    /// for a trade on the buy side and for a crossing bid on the sell side.
    /// </summary>
    [Test]
    public void PickUpDOMStateAsksNBids()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };
        
        // Quotes are set before any order, so the processor must start from this book state.
        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);

        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order1.LimitPrice = 9;
        int _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);

        // Trade 9x5 against a book that already bid 9x2: 5 - 2 = 3 lots fill the order.
        _symbol.LastTrade = new RTTick<double>(9, 5);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(3, _order_status.FilledContracts);
        Assert.AreEqual(9, _order_status.AvgFillPrice);

        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Sell, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order2.LimitPrice = 11;
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // A bid at 11 meets the sell limit; its 6 lots minus the 2 asked at 11 beforehand give a
        // fill of 4.
        _symbol.LastBid = new RTTick<double>(11, 6);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(4, _order_status.FilledContracts);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Checks that a limit order placed at the last trade's price fills at once from that trade.
    /// </summary>
    [Test]
    public void PickUpDOMStateTrade()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);
        // Trade 10x4 with no bid or ask at 10, so no lots are queued at that price.
        _symbol.LastTrade = new RTTick<double>(10, 4);
        var _order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order.LimitPrice = 10;
        // Placement alone fills the order: the last trade's 4 lots at 10 go to it before any
        // further tick.
        int _id = _broker.PlaceOrder(s_instr, s_acc, _order);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(4, _order_status.FilledContracts);
        Assert.AreEqual(10, _order_status.AvgFillPrice);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// A market buy fills against the current ask on placement and then against later asks, while a
    /// second market order waits behind the first.
    /// </summary>
    [Test]
    public void MarketOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);
        _symbol.LastTrade = new RTTick<double>(10, 4);
        var _order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, 10).Info;
        // Fills at the ask of 11 for its 2 lots, not at the last trade of 10.
        int _id = _broker.PlaceOrder(s_instr, s_acc, _order);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(2, _order_status.FilledContracts);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        // A new ask adds 2 more at 12: average = (2*11 + 2*12) / 4 = 11.5.
        _symbol.LastAsk = new RTTick<double>(12, 2);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(4, _order_status.FilledContracts);
        Assert.AreEqual(11.5, _order_status.AvgFillPrice);

        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, 5).Info;
        // This order gets no fill on placement; the 2 lots at 12 were already taken by the first
        // order.
        int _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // The same reference later reads Canceled without being reassigned, so Changed hands out
        // the live order object rather than a snapshot of its state.
        var _working_status = _order_status;

        // The 10x5 ask is routed to the first order, which still had 6 of its 10 lots open, and
        // the latest event names that order.
        _symbol.LastAsk = new RTTick<double>(10, 5);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        
        // The second order is still Working, so none of the 10x5 ask reached it.
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _working_status.Status);

        // Cancelling the unfilled market order turns the held reference Canceled.
        _broker.CancelOrder(_id2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Canceled, _working_status.Status);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Stop orders trigger on the opposite side's quote, a buy stop at 12 on an ask of 12 and a
    /// sell stop at 8 on a bid of 7, and keep the Stop category after filling.
    /// </summary>
    [Test]
    public void StopMarketOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);

        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy , MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, 10).Info;
        _order1.StopPrice = 12;
        int _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, _order_status.Info.Category);
        // The ask reaches the stop price of 12, so the buy stop fills.
        _symbol.LastAsk = new RTTick<double>(12, 5);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, _order_status.Info.Category);
        _broker.CancelOrder(_id1);
        Assert.AreEqual(_id1, _order_status.OrderID );
 
        // Quotes are reset before the sell stop so it starts from the same book as the buy did.
        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);
        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Sell, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, 10).Info;
        _order2.StopPrice = 8;
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, _order_status.Info.Category);

        // A bid of 7 is through the sell stop of 8, so it triggers and fills.
        _symbol.LastBid = new RTTick<double>(7, 4);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_Stop, _order_status.Info.Category);

        _broker.CancelOrder(_id2);
        Assert.AreEqual(_id2, _order_status.OrderID);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Each stop-limit order triggers when the opposite quote reaches its stop and then fills
    /// within its limit; its stop and limit prices stay unchanged on the order.
    /// </summary>
    [Test]
    public void StopLimitOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);

        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy , MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, 10).Info;
        _order1.StopPrice = 12;
        _order1.LimitPrice = 13;
        var _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, _order_status.Info.Category);
        // An ask of 12 hits the stop and is inside the limit of 13, so the buy fills.
        _symbol.LastAsk = new RTTick<double>(12, 5);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, _order_status.Info.Category);
        Assert.AreEqual(13, _order_status.Info.LimitPrice);
        Assert.AreEqual(12, _order_status.Info.StopPrice);
 
        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);
        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Sell, MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, 10).Info;
        _order2.StopPrice = 8;
        _order2.LimitPrice = 7;
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, _order_status.Info.Category);
        Assert.AreEqual(7, _order_status.Info.LimitPrice);
        Assert.AreEqual(8, _order_status.Info.StopPrice);

        // A bid of 7 passes the stop of 8 and equals the limit of 7, so 4 lots fill at 7, the
        // bid's full size.
        _symbol.LastBid = new RTTick<double>(7, 4);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, _order_status.Info.Category);
        Assert.AreEqual(7, _order_status.Info.LimitPrice);
        Assert.AreEqual(8, _order_status.Info.StopPrice);

        // With 4 of 10 filled, the cancel leaves PartFilled with those fills and the average of 7.
        _broker.CancelOrder(_id2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_PartFilled, _order_status.Status);
        Assert.AreEqual(4, _order_status.FilledContracts);
        Assert.AreEqual(7, _order_status.AvgFillPrice);
        Assert.AreEqual(MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, _order_status.Info.Category);
        Assert.AreEqual(7, _order_status.Info.LimitPrice);
        Assert.AreEqual(8, _order_status.Info.StopPrice);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Modification applies only the fields named in the mask, and a stop that has triggered stays
    /// triggered when the price moves back below it.
    /// </summary>
    [Test]
    public void ModifyStopLimitOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 10);
        _symbol.LastAsk = new RTTick<double>(10, 10);

        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_StopLimit, 10).Info;
        _order1.StopPrice = 12;
        _order1.LimitPrice = 13;
        var _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);

        // The mask names only LimitPrice, so the StopPrice of 7 in the payload is ignored and the
        // stop stays 12.
        _broker.ModifyOrder(_id1, new MTPA_SOrder3 { StopPrice = 7, LimitPrice = 11 },
          MTPA_ModifiableOrderFields.MTPA_OrdrMF_LimitPrice);
        Assert.AreEqual(12, _order_status.Info.StopPrice);
        Assert.AreEqual(11, _order_status.Info.LimitPrice);
        // The ask of 12 triggers the stop; the new limit of 11 does not admit it, the old one of 13
        // would.
        _symbol.LastAsk = new RTTick<double>(12, 10);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // The ask is now below the stop of 12, yet the order fills, so the trigger from the 12 ask
        // persists; 11 meets the new limit.
        _symbol.LastAsk = new RTTick<double>(11, 10);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Modifying quantity keeps an order Working, while moving its limit to the last trade's price
    /// fills it at once from that trade, on both sides.
    /// </summary>
    [Test]
    public void ModifyLimitOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(12, 2);
        // Trade 11x2 sits between bid and ask; it becomes the fill source once a limit reaches 11.
        _symbol.LastTrade = new RTTick<double>(11, 2);

        var _order1 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order1.LimitPrice = 10;
        var _id1 = _broker.PlaceOrder(s_instr, s_acc, _order1);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // The mask names Quantity only, so the limit of 10 is kept.
        _broker.ModifyOrder(_id1, new MTPA_SOrder3 { Quantity = 5 },
          MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity);

        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(5, _order_status.Info.Quantity);
        Assert.AreEqual(10, _order_status.Info.LimitPrice);

        // The new limit of 11 equals the last trade price, so the 2 traded lots fill and 5 - 2 = 3
        // remain.
        _broker.ModifyOrder(_id1, new MTPA_SOrder3 { LimitPrice = 11 },
          MTPA_ModifiableOrderFields.MTPA_OrdrMF_LimitPrice);
        Assert.AreEqual(_id1, _order_status.OrderID);
        Assert.AreEqual(11, _order_status.Info.LimitPrice);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(5, _order_status.Info.Quantity);
        Assert.AreEqual(3, _order_status.RemainQty);

        // Same quotes and trade as before the buy order.
        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(12, 2);
        _symbol.LastTrade = new RTTick<double>(11, 2);

        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Sell, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
        _order2.LimitPrice = 12;
        // Sell limit 12 stays Working even though the ask sits at 12.
        var _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        _broker.ModifyOrder(_id2, new MTPA_SOrder3 { Quantity = 5 },
          MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity);

        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        Assert.AreEqual(5, _order_status.Info.Quantity);
        Assert.AreEqual(12, _order_status.Info.LimitPrice);

        // Dropping the sell limit to 11 meets the 11x2 trade, leaving 5 - 2 = 3, as on the buy
        // side.
        _broker.ModifyOrder(_id2, new MTPA_SOrder3 { LimitPrice = 11 },
          MTPA_ModifiableOrderFields.MTPA_OrdrMF_LimitPrice);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(11, _order_status.Info.LimitPrice);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(5, _order_status.Info.Quantity);
        Assert.AreEqual(3, _order_status.RemainQty);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }

    /// <summary>
    /// Places the same market orders against the same quotes as MarketOrdersTest and expects the
    /// same result at each step.
    /// </summary>
    [Test]
    public void ModifyMarketOrdersTest()
    {
      using (var _broker = ConnectedBroker())
      {
        var _symbol = ((Symbols)_broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
        Order _order_status = null;
        _broker.Orders.Changed += (Order[] items) => { _order_status = items[0]; };

        _symbol.LastBid = new RTTick<double>(9, 2);
        _symbol.LastAsk = new RTTick<double>(11, 2);
        _symbol.LastTrade = new RTTick<double>(10, 4);
        var _order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, 10).Info;
        int _id = _broker.PlaceOrder(s_instr, s_acc, _order);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(2, _order_status.FilledContracts);
        Assert.AreEqual(11, _order_status.AvgFillPrice);

        // Average after the second fill: (2*11 + 2*12) / 4 = 11.5.
        _symbol.LastAsk = new RTTick<double>(12, 2);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);
        Assert.AreEqual(4, _order_status.FilledContracts);
        Assert.AreEqual(11.5, _order_status.AvgFillPrice);

        var _order2 = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, 5).Info;
        int _id2 = _broker.PlaceOrder(s_instr, s_acc, _order2);

        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _order_status.Status);
        // The live order object; it later turns Canceled without being reassigned.
        var _working_status = _order_status;

        _symbol.LastAsk = new RTTick<double>(10, 5);
        Assert.AreEqual(_id, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, _order_status.Status);

        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, _working_status.Status);

        // Cancels the still unfilled second market order.
        _broker.CancelOrder(_id2);
        Assert.AreEqual(_id2, _order_status.OrderID);
        Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Canceled, _working_status.Status);

        _broker.SymbolsProvider.Release(_symbol.Info);
      }
    }    
  }
}
