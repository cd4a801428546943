/*
 * Tests the broker as the host sees it: creation and disposal, the settings strings, the data feed
 * list, the quote feed driven by a quotes file, and the timing and failure handling of order
 * calls. The quote tests point the PAPERTRADING_QUOTES environment variable at a temporary file
 * only around Subscribe, then append lines to that file and wait for ticks to reach the OnBid,
 * OnAsk and OnTrade handlers. Other tests place, modify and cancel orders on a connected broker
 * and read back Orders, Positions and how long each call took.
 */
namespace PaperTrading.Engine.Tests
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using System.Threading;
   using ATPluginInterfaceInterop;
   using Microsoft.Win32;
   using NUnit.Framework;

   [TestFixture]
   public class BrokerTests : TestData
   {
      [Test]
      public void Create()
      {
         // A broker made for tests can be disposed without ever being connected.
         var broker = Factory.CreateForTests(new DataFeedProviderMock(s_datafeed_name));
         ((IDisposable)broker).Dispose();
      }

      [Test]
      public void SettingsStartAsDefaultsAndReadBackWhatWasSet()
      {
         using (var broker = (Broker)Factory.CreateForTests(new DataFeedProviderMock(s_datafeed_name)))
         {
            // A fresh profile: each of the three settings reads as the serialized defaults below.
            broker.Connect("Settings");
            Assert.AreEqual(AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = "SIM 001", Currency = "USD", Balance = 100000 } }), broker.AccountInfo);
            Assert.AreEqual(ExecutionSettingsSerializer.Serialize(new ExecutionSettings { MinCommunicationDelay = 100, MaxCommunicationDelay = 1000 }), broker.ExecutionSettings);
            Assert.AreEqual(MarginSettingsSerializer.Serialize(new MarginSettings { ForexMargin = 0.01M, FuturesMargin = 0.1M, StockMargin = 0M }), broker.MarginSettings);

            var accounts = AccountsInfoSerializer.Serialize(new[] { new AccountInfo { Name = "Main", Currency = "EUR", Balance = 5000 } });
            var execution = ExecutionSettingsSerializer.Serialize(new ExecutionSettings { MinCommunicationDelay = 5, MaxCommunicationDelay = 10 });
            var margin = MarginSettingsSerializer.Serialize(new MarginSettings { ForexMargin = 0.02M, FuturesMargin = 0.2M, StockMargin = 0.5M });
            // Each setter takes a serialized string and the getter returns the same string; the
            // new account list also reaches Accounts, so Main reports EUR.
            broker.AccountInfo = accounts;
            broker.ExecutionSettings = execution;
            broker.MarginSettings = margin;
            Assert.AreEqual(accounts, broker.AccountInfo);
            Assert.AreEqual(execution, broker.ExecutionSettings);
            Assert.AreEqual(margin, broker.MarginSettings);
            Assert.AreEqual(MTPA_MCSymbolCurrency.MTPA_McSymbolCurrencyEUR, broker.Accounts.AccountPerformance("Main").CurrencyCode);
         }
      }

      [Test]
      public void DataFeedsListsTheLoadersFeeds()
      {
         // The list is compared in order: LMAX first, then the test feed.
         using (var source = Factory.Create())
            CollectionAssert.AreEqual(new[] { "LMAX", s_datafeed_name }, source.DataFeedsList);
      }

      [Test]
      public void SubscribedQuotesReachTheHostUntilUnsubscribed()
      {
         const string name = "EUR/USD;FOREX;Val", variable = "PAPERTRADING_QUOTES";
         // A copy of the quotes file, to append quotes to.
         string file = Path.GetTempFileName(), quotes = Environment.GetEnvironmentVariable(variable);
         File.Copy(quotes, file, true);
         var ticks = new List<string>();
         using (var broker = ConnectedBroker())
         {
            var feed = broker.SymbolDataProvider;
            // Callbacks add to the list while the test reads it, so each add and read takes the
            // same lock.
            feed.OnBid += (symbol, price, volume) => { lock (ticks) ticks.Add(String.Format(CultureInfo.InvariantCulture, "bid {0} {1} {2}", symbol, price, volume)); };
            feed.OnAsk += (symbol, price, volume) => { lock (ticks) ticks.Add(String.Format(CultureInfo.InvariantCulture, "ask {0} {1} {2}", symbol, price, volume)); };
            feed.OnTrade += (symbol, price, volume) => { lock (ticks) ticks.Add(String.Format(CultureInfo.InvariantCulture, "trade {0} {1} {2}", symbol, price, volume)); };
            // The variable points at the copy only for Subscribe, and finally restores it even
            // when Subscribe throws.
            Environment.SetEnvironmentVariable(variable, file);
            try { feed.Subscribe(name); }
            finally { Environment.SetEnvironmentVariable(variable, quotes); }

            // Waits up to 5000 ms for at least count ticks and returns false on timeout, which
            // fails the assert.
            Func<int, bool> received = count => SpinWait.SpinUntil(() => { lock (ticks) return ticks.Count >= count; }, 5000);
            Assert.IsTrue(received(3));
            // After the feed, name and exchange come bid, bid volume, ask, ask volume, trade and
            // trade volume, giving 1.3 1, 1.4 2 and 1.35 3.
            File.AppendAllText(file, "quote;some_feed;EUR/USD;FOREX;1.3;1;1.4;2;1.35;3\n");
            Assert.IsTrue(received(6));
            // AreEquivalent checks the six ticks without regard to their order.
            CollectionAssert.AreEquivalent(new[] {
               "bid " + name + " 1.1 5", "ask " + name + " 1.2 6", "trade " + name + " 1.15 7",
               "bid " + name + " 1.3 1", "ask " + name + " 1.4 2", "trade " + name + " 1.35 3" }, ticks);

            // The host's quotes end, though an order or a position still holds the symbol.
            broker.SymbolsProvider.Catch(new Instrument(PaperTrading.Plugin.SymbolInfo.asStruct(name)));
            feed.Unsubscribe(name);
            // The sleep gives this quote time to arrive; the count staying at 6 shows none of it
            // reached the host.
            File.AppendAllText(file, "quote;some_feed;EUR/USD;FOREX;1.5;1;1.6;2;1.55;3\n");
            Thread.Sleep(500);
            lock (ticks)
               Assert.AreEqual(6, ticks.Count);
         }
         File.Delete(file);
      }

      [Test]
      public void QuotesReachOrdersThoughTheHostListensToNoSide()
      {
         using (var broker = ConnectedBroker())
         {
            var quotes = AccountTests.Quotes(broker, s_instr);
            // Subscribed with no OnBid or OnAsk handler attached, yet the limit order below must
            // still see the ask.
            broker.SymbolDataProvider.Subscribe(PaperTrading.Plugin.SymbolInfo.asString(s_instr.Info));
            var order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
            order.LimitPrice = 9;
            broker.PlaceOrder(s_instr, s_acc, order);
            quotes.LastAsk = new RTTick<double>(9, 10);
            Assert.AreEqual(10, broker.Positions.Single().MP);
         }
      }

      [Test]
      public void TracedQuotesMayLackASide()
      {
         const string variable = "PAPERTRADING_QUOTES";
         string file = Path.GetTempFileName(), quotes = Environment.GetEnvironmentVariable(variable);
         // A symbol line, then a quote with only a bid of 1.1 for 5: the ask and trade fields are
         // empty.
         File.WriteAllText(file, "symbol;some_feed;EUR/USD;FOREX;0.0001;1000;1\nquote;some_feed;EUR/USD;FOREX;1.1;5;;;;\n");
         string key = ProductPathInfo.ProductPathInfo.RegisterPath + @"\TraderServer\Systems\PaperTrader";
         // TraceRT is set to 1 before the broker is created, and finally sets it back to 0 rather
         // than deleting it.
         Registry.CurrentUser.CreateSubKey(key).SetValue("TraceRT", 1, RegistryValueKind.DWord);
         int asks = 0;
         try
         {
            using (var broker = ConnectedBroker())
            {
               broker.SymbolDataProvider.OnAsk += (symbol, price, volume) => ++asks;
               Environment.SetEnvironmentVariable(variable, file);
               try { broker.SymbolDataProvider.Subscribe("EUR/USD;FOREX;Val"); }
               finally { Environment.SetEnvironmentVariable(variable, quotes); }

               // The bid alone is traced, then the quotes go on.
               Thread.Sleep(300);
               // A quote with both bid and ask: an ask reaching OnAsk shows the feed went on past
               // the bid-only line.
               File.AppendAllText(file, "quote;some_feed;EUR/USD;FOREX;1.1;5;1.2;6;;\n");
               Assert.IsTrue(SpinWait.SpinUntil(() => asks > 0, 5000));
            }
         }
         finally
         {
            Registry.CurrentUser.CreateSubKey(key).SetValue("TraceRT", 0, RegistryValueKind.DWord);
            File.Delete(file);
         }
      }

      [Test]
      public void OrdersWaitAtLeastTheMinimalCommunicationDelay()
      {
         using (var broker = ConnectedBroker())
         {
            // With delays between 100 and 150 ms, each call below must take at least the 100 ms
            // minimum.
            broker.ExecutionSettings = ExecutionSettingsSerializer.Serialize(new ExecutionSettings { MinCommunicationDelay = 100, MaxCommunicationDelay = 150 });
            var order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
            order.LimitPrice = 9;
            var watch = Stopwatch.StartNew();
            int id = broker.PlaceOrder(s_instr, s_acc, order);
            Assert.GreaterOrEqual(watch.ElapsedMilliseconds, 100);
            watch.Restart();
            // The flag tells ModifyOrder to read only the quantity from the struct.
            broker.ModifyOrder(id, new MTPA_SOrder3 { Quantity = 5 }, MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity);
            Assert.GreaterOrEqual(watch.ElapsedMilliseconds, 100);
            watch.Restart();
            broker.CancelOrder(id);
            Assert.GreaterOrEqual(watch.ElapsedMilliseconds, 100);
         }
      }

      [Test]
      public void ModifyOrCancelOfAnUnknownIdChangesAndEndsNothing()
      {
         using (var broker = ConnectedBroker())
         {
            var order = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
            order.LimitPrice = 9;
            int id = broker.PlaceOrder(s_instr, s_acc, order);
            int changes = 0;
            broker.Orders.Changed += items => ++changes;
            // The channel traces what fails on it.
            var traced = new StringWriter();
            var listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);

            // -id is used as an unknown order id; neither call may throw, trace an exception or
            // fire Changed.
            broker.ModifyOrder(-id, new MTPA_SOrder3 { Quantity = 5 }, MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity);
            broker.CancelOrder(-id);
            Trace.Listeners.Remove(listener);
            StringAssert.DoesNotContain("Exception", traced.ToString());
            Assert.AreEqual(0, changes);
            // The real order is untouched: still working, still for 10.
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, broker.Orders.Single().Status);
            Assert.AreEqual(10, broker.Orders.Single().Info.Quantity);

            // The channel goes on: the order itself is still cancelled.
            broker.CancelOrder(id);
            Assert.IsFalse(broker.Orders.Any());
         }
      }
   }
}
