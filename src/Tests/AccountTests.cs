/*
 * Tests how the paper broker's accounts meet trades: profit converted into the account currency,
 * orders rejected with their reasons, fills cut to the free margin, and stop-out closing
 * positions. Each test opens a connected broker in a using block, takes the broker's own symbol
 * object through Quotes, and pushes asks and bids into it. A market order placed after an ask
 * fills at that ask, and an ask set while an order works fills that order. Results are read from
 * the Changed and OnMessage handlers, from Positions, and from AccountPerformance's equity, free
 * margin and balance.
 */
namespace PaperTrading.Engine.Tests
{
   using System.Collections.Generic;
   using System.Linq;
   using ATPluginInterfaceInterop;
   using NUnit.Framework;

   [TestFixture]
   public class AccountTests : TestData
   {
      /// <summary>
      /// Short names for the two order actions used below.
      /// </summary>
      const MTPA_OrdrActn Buy = MTPA_OrdrActn.MTPA_OrdrActn_Buy, Sell = MTPA_OrdrActn.MTPA_OrdrActn_Sell;

      /// <summary>
      /// A symbol the quotes file does not know: it keeps these settings and only the test quotes it.
      /// </summary>
      internal static Instrument MakeInstrument(string name, MTPA_MCSymbolCategories category, MTPA_MCSymbolCurrency currency, double bigPointValue)
      {
         // MTPA_MCSymbolInfo2 is a struct, so info is a copy: the edits change only the new
         // instrument, s_instr keeps its own settings, and exchange, price scale and min move come
         // over from s_instr.
         var info = s_instr.Info;
         info.SymbolName = name;
         info.SymbolCategory = category;
         info.SymbolCurrency = currency;
         info.BigPointValue = bigPointValue;
         return new Instrument(info);
      }

      /// <summary>
      /// The broker's own symbol object, held until the broker is disposed; the test sets its quotes.
      /// </summary>
      internal static SymbolObjectBase Quotes(Broker broker, Instrument symbol)
      {
         return (SymbolObjectBase)broker.SymbolsProvider.Catch(symbol);
      }

      internal static MTPA_SOrder3 Market(MTPA_OrdrActn action, int contracts)
      {
         // Only the order's Info struct is placed; action and quantity come from the arguments,
         // the rest from MakeOrder.
         return MakeOrder(action, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, contracts).Info;
      }

      [Test]
      public void ClosedTradeAddsConvertedProfitToBalance()
      {
         var sap = MakeInstrument("SAP", MTPA_MCSymbolCategories.MTPAMCSC_Stock, MTPA_MCSymbolCurrency.MTPA_McSymbolCurrencyEUR, 1);
         using (var broker = ConnectedBroker())
         {
            var quotes = Quotes(broker, sap);
            // The ask comes first, so the market buy placed next fills 2 at 10.
            quotes.LastAsk = new RTTick<double>(10, 100);
            broker.PlaceOrder(sap, s_acc, Market(Buy, 2));
            quotes.LastBid = new RTTick<double>(12, 100);

            // Long 2 at 10 with the bid at 12: 4 EUR open, 20 EUR vested; EUR USD 1.5 (rates.txt).
            var account = broker.Accounts.AccountPerformance(s_acc);
            // Equity adds the converted open profit, 4 EUR × 1.5 = 6 USD, to the starting balance
            // of 1000000 these assertions take.
            Assert.AreEqual(1000000 + 6, account.Equity);
            // Stock margin is the whole value: the 20 EUR vested × 1.5 = 30 USD comes off the
            // equity.
            Assert.AreEqual(1000000 + 6 - 30, account.FreeMargin);

            // Selling 2 at the bid of 12 closes the trade, and the 6 USD moves from open profit
            // into the balance.
            broker.PlaceOrder(sap, s_acc, Market(Sell, 2));
            Assert.AreEqual(1000000 + 6, broker.Accounts.AccountPerformance(s_acc).Balance);
         }
      }

      [Test]
      public void ProfitWithNoRateIsAddedAsItIsAndReported()
      {
         var sap = MakeInstrument("SAP", MTPA_MCSymbolCategories.MTPAMCSC_Stock, MTPA_MCSymbolCurrency.MTPA_McSymbolCurrencyEUR, 1);
         using (var broker = ConnectedBroker())
         {
            var quotes = Quotes(broker, sap);
            // Both sides are quoted before the buy, so it fills at the ask of 10 and the later
            // sell at the bid of 12.
            quotes.LastAsk = new RTTick<double>(10, 100);
            quotes.LastBid = new RTTick<double>(12, 100);
            broker.PlaceOrder(sap, s_acc, Market(Buy, 2));

            // The account turns to GBP, which has no rate from EUR.
            broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "GBP", Balance = 1000 } });
            var codes = new List<MTPA_ErrorCodes>();
            broker.Orders.OnMessage += (trader, msg, code) => codes.Add(code);
            broker.PlaceOrder(sap, s_acc, Market(Sell, 2));

            // With no EUR to GBP rate, the 2 × (12 − 10) = 4 EUR are added to the 1000 GBP
            // unconverted, and a message with the rejection code reports it.
            Assert.AreEqual(1000 + 4, broker.Accounts.AccountPerformance(s_acc).Balance);
            CollectionAssert.Contains(codes, MTPA_ErrorCodes.MTPAEC_BROKER_ORDER_REJECTED);
         }
      }

      [Test]
      public void RejectsCarryTheirReasons()
      {
         // Only a name and an exchange; the broker is expected to reject orders on it as an
         // invalid symbol.
         var nowhere = new Instrument(new MTPA_MCSymbolInfo2 { SymbolName = "NOSUCH", SymbolExchange = "NASDAQ" });
         using (var broker = ConnectedBroker())
         {
            var quotes = Quotes(broker, s_instr);
            quotes.LastAsk = new RTTick<double>(10, 100);
            Order rejected = null;
            // Changed passes the changed orders; the first is kept, so after each PlaceOrder below
            // it holds the rejected order.
            broker.Orders.Changed += items => rejected = items[0];

            // An account the broker has no record of: the message opens with the order's reject
            // prefix and ends with the invalid-account reason naming it.
            int id = broker.PlaceOrder(s_instr, "nobody", Market(Buy, 1));
            Assert.AreEqual(id, rejected.OrderID);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_RejectedSts, rejected.Status);
            StringAssert.StartsWith(Resource.RejectReason1 + id + Resource.RejectReason2, rejected.ErrMsg);
            StringAssert.EndsWith(Resource.RejectReasonInvalidAccount1 + "nobody" + Resource.RejectReasonInvalidAccount2, rejected.ErrMsg);

            id = broker.PlaceOrder(nowhere, s_acc, Market(Buy, 1));
            Assert.AreEqual(id, rejected.OrderID);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_RejectedSts, rejected.Status);
            StringAssert.Contains(Resource.RejectInvalidSymbol1, rejected.ErrMsg);
            StringAssert.Contains(Resource.RejectInvalidSymbol2, rejected.ErrMsg);

            // 200 at 10 needs 2000 of a free margin of 1000 (stock, margin 0: the whole value).
            broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "USD", Balance = 1000 } });
            id = broker.PlaceOrder(s_instr, s_acc, Market(Buy, 200));
            Assert.AreEqual(id, rejected.OrderID);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_RejectedSts, rejected.Status);
            StringAssert.Contains(Resource.RejectNoMargin1, rejected.ErrMsg);
            StringAssert.Contains(Resource.RejectNoMargin2 + "2000.", rejected.ErrMsg);
            // A margin reject opens no position.
            Assert.IsFalse(broker.Positions.Any());
         }
      }

      [Test]
      public void FillBeyondFreeMarginCancelsTheRemainder()
      {
         using (var broker = ConnectedBroker())
         {
            // With 100 USD, free margin rather than the quoted volume caps the fill.
            broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "USD", Balance = 100 } });
            var messages = new List<string>();
            broker.Orders.OnMessage += (trader, msg, code) => messages.Add(msg);
            Order last = null;
            broker.Orders.Changed += items => last = items[0];
            var quotes = Quotes(broker, s_instr);
            // Only 5 are offered at 10, so the buy of 10 fills 5 and keeps working for the other
            // 5.
            quotes.LastAsk = new RTTick<double>(10, 5);
            int id = broker.PlaceOrder(s_instr, s_acc, Market(Buy, 10));

            // 5 at 10 leave 50 free, enough for 2 of the 5 left at 20.
            quotes.LastAsk = new RTTick<double>(20, 5);
            // The 50 free buys 50 / 20 = 2.5, rounded down to 2; the order ends part-filled at 5 +
            // 2 = 7 and its remainder is cancelled.
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_PartFilled, last.Status);
            Assert.AreEqual(7, last.FilledContracts);
            Assert.AreEqual(7, broker.Positions.Single().MP);
            CollectionAssert.Contains(messages, Resource.RemainderOfOrderCancelled1 + id + Resource.RemainderOfOrderCancelled2);
            // The last message is the reject reason: the reject prefix and id, a newline, then the
            // no-margin text.
            StringAssert.StartsWith(Resource.RejectReason1 + id + Resource.RejectReason2 + "\n" + Resource.RejectNoMargin1, messages.Last());

            // The ended order takes nothing more: the next ask is left for the next order.
            quotes.LastAsk = new RTTick<double>(1, 1);
            // The new order takes the ask of 1 set before it, and Changed now reports it rather
            // than the ended order.
            int next = broker.PlaceOrder(s_instr, s_acc, Market(Buy, 1));
            Assert.AreEqual(next, last.OrderID);
            Assert.AreEqual(1, last.FilledContracts);
            Assert.AreEqual(8, broker.Positions.Single().MP);
         }
      }

      [Test]
      public void FillCappedByMarginNeedsNoMessageListener()
      {
         using (var broker = ConnectedBroker())
         {
            broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "USD", Balance = 100 } });
            var quotes = Quotes(broker, s_instr);
            quotes.LastAsk = new RTTick<double>(10, 5);
            broker.PlaceOrder(s_instr, s_acc, Market(Buy, 10));
            quotes.LastAsk = new RTTick<double>(20, 5);
            // Same fill as the test above but with no OnMessage handler: the cap at 7 must not
            // depend on anyone listening.
            Assert.AreEqual(7, broker.Positions.Single().MP);
         }
      }

      [Test]
      public void StopOutCutsMarginedPositionsUntilShortfallIsCovered()
      {
         // Forex with a big point value of 100: one contract at 2 is worth 200, and at the 0.5
         // margin set below freezes 100.
         var aud = MakeInstrument("AUD/USD", MTPA_MCSymbolCategories.Forex, MTPA_MCSymbolCurrency.None, 100);
         var nzd = MakeInstrument("NZD/USD", MTPA_MCSymbolCategories.Forex, MTPA_MCSymbolCurrency.None, 100);
         using (var broker = ConnectedBroker())
         {
            broker.MarginSettings = MarginSettingsSerializer.Serialize(new MarginSettings { ForexMargin = 0.5M });
            broker.AccountInfo = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = s_acc, Currency = "USD", Balance = 2000 } });
            var messages = new List<string>();
            broker.Orders.OnMessage += (trader, msg, code) => messages.Add(msg);
            var states = new Dictionary<int, MTPA_OrdrsStatus>();
            broker.Orders.Changed += items => states[items[0].OrderID] = items[0].Status;
            // A buy limit at 1 on NZD/USD, placed before any ask; with the asks at 2 it stays
            // working until the stop-out.
            var entry = MakeOrder(Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 1).Info;
            entry.LimitPrice = 1;
            int entryId = broker.PlaceOrder(nzd, s_acc, entry);
            foreach (var symbol in new[] { aud, nzd })
            {
               Quotes(broker, symbol).LastAsk = new RTTick<double>(2, 100);
               broker.PlaceOrder(symbol, s_acc, Market(Buy, 10));
            }
            // A bid of 1.25 gives each long a loss of 10 × (2 − 1.25) × 100 = 750.
            foreach (var symbol in new[] { aud, nzd })
               Quotes(broker, symbol).LastBid = new RTTick<double>(1.25, 100);

            // Each long 10 at 2 freezes 1000 and loses 750: free margin 2000 - 1500 - 2000.
            var account = broker.Accounts.AccountPerformance(s_acc);
            Assert.AreEqual(-1500, account.FreeMargin);
            broker.StopOut(account);

            // AUD/USD frees 1000, all of it; of NZD/USD's 100 a contract, 5 cover the rest. The
            // entry order that would add to NZD/USD is rejected.
            var left = broker.Positions.Single();
            Assert.AreEqual(nzd, left.Symbol);
            Assert.AreEqual(5, left.MP);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_RejectedSts, states[entryId]);
            // One message names the account; each cut position gets its own message with the 10
            // contracts it held before the cut, NZD/USD too, though 5 of it remain.
            CollectionAssert.Contains(messages, Resource.NoMarginForAccount + "\"" + s_acc + "\"");
            CollectionAssert.Contains(messages, Resource.NoMarginForPostion + "10" + Resource.contracts + "AUD/USD" + Resource.onAccount + s_acc);
            CollectionAssert.Contains(messages, Resource.NoMarginForPostion + "10" + Resource.contracts + "NZD/USD" + Resource.onAccount + s_acc);

            // The rejected entry order has left the book: once the bid frees margin again, the ask at
            // its limit goes to a new order.
            Quotes(broker, nzd).LastBid = new RTTick<double>(2, 100);
            Quotes(broker, nzd).LastAsk = new RTTick<double>(1, 1);
            broker.PlaceOrder(nzd, s_acc, Market(Buy, 1));
            // The 5 left from the stop-out plus the 1 the market buy takes from the ask at 1.
            Assert.AreEqual(6, broker.Positions.Single().MP);
         }
      }
   }
}
