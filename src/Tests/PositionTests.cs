/*
 * NUnit tests of how fills build and change a position, first by feeding orders straight into a
 * PositionObject, then through a connected broker host whose Positions collection follows order
 * fills and whose open P/L follows symbol quotes. Orders, instrument and account come from the
 * TestData helpers.
 */
namespace PaperTrading.Engine.Tests
{
   using System.Linq;
   using ATPluginInterfaceInterop;
   using NUnit.Framework;


   [TestFixture]
   public class PositionTests : TestData
   {
      [Test]
      public void PartialFilledOrderPositionTest()
      {
         // The order for 10 starts with 5 filled at 10, so the new position is 5 long at 10.
         var order1 = MakeFilledOrder(MTPA_OrdrActn.MTPA_OrdrActnBuy, orderQty:10, filledContracts:5, lastFillPrice:10.0);
         order1.LastFilledContracts = 5;
         order1.LastFillPrice = 10.0;

         var pos_obj = new PositionObject(null, order1, null);
         var pos = pos_obj.Item;
         Assert.AreEqual(5, pos.MP);
         Assert.AreEqual(10, pos.AvgPrice);
         // The second fill of 5 at 10 brings the position to 10 while the average stays 10.
         order1.FilledContracts = 10;
         order1.LastFilledContracts = 5;
         order1.LastFillPrice = 10.0;
         pos_obj.OnOrderFilled(order1);
         Assert.AreEqual(10, pos.MP);
         Assert.AreEqual(10, pos.AvgPrice);
      }

      [Test]
      public void OpenCloseReverse()
      {
         var order = MakeFilledOrder(MTPA_OrdrActn.MTPA_OrdrActnBuy, orderQty: 5, filledContracts: 5, lastFillPrice: 10.0);
         var pos_obj = new PositionObject(null, order, null);
         var pos = pos_obj.Item;
         Assert.AreEqual(5, pos.MP);
         Assert.AreEqual(10, pos.AvgPrice);

         var order1 = MakeFilledOrder(MTPA_OrdrActn.MTPA_OrdrActnBuy, orderQty: 10, filledContracts: 10, lastFillPrice: 15.0);
         pos_obj.OnOrderFilled(order1);
         pos = pos_obj.Item;
         Assert.AreEqual(15, pos.MP);
         // Buying 10 at 15 on 5 at 10 gives 15 long at (5·10 + 10·15) / 15 = 200 / 15 ≈ 13.333.
         Assert.AreEqual(13.333333333333334, pos.AvgPrice);

         var order2 = MakeFilledOrder(MTPA_OrdrActn.MTPA_OrdrActnSell, orderQty: 7, filledContracts: 7, lastFillPrice: 1.0);
         pos_obj.OnOrderFilled(order2);
         pos = pos_obj.Item;
         // Selling 7 of the 15 leaves 8 long, and the test expects an average of 15.0 afterwards,
         // not the 13.333 held before.
         Assert.AreEqual(8, pos.MP);
         Assert.AreEqual(15.0, pos.AvgPrice);

         var order3 = MakeFilledOrder(MTPA_OrdrActn.MTPA_OrdrActnSell, orderQty: 20, filledContracts: 10, lastFillPrice: 1.0);
         pos_obj.OnOrderFilled(order3);
         pos = pos_obj.Item;
         // Ten of the 20 sold fill at 1.0: 8 close the long and 2 open a short at 1.0.
         Assert.AreEqual(-2, pos.MP);
         Assert.AreEqual(1.0, pos.AvgPrice);

         // The numbers fit 16 filled averaging 1.375 with the last 6 at 2.0, since (10·1 + 6·2) /
         // 16 = 1.375; short 2 at 1 plus 6 at 2 gives -8 at (2 + 12) / 8 = 1.75.
         order3.SetFilled(16, 1.375, 6, 2.0);
         pos_obj.OnOrderFilled(order3);
         pos = pos_obj.Item;
         Assert.AreEqual(-8, pos.MP);
         Assert.AreEqual(1.75, pos.AvgPrice);
      }

      [Test]
      public void PositionsTest()
      {
         using (var host = (IBrokerHost)ConnectedBroker())
         {
            var positions = host.Positions;
            var orders = host.OrdersAcceptor;
            // The order checker is bound to this host, instrument and the broker's order
            // processor.
            var checker = new OrdersProcessor.PerSymbolOrderProcessor(host, s_instr, ((Broker)host).OrdersProcessor);

            Assert.IsTrue(! positions.Any());

            // Creating order, position must be unchanged
            var order = new OrderObject(1, s_instr, s_acc, 
               new MTPA_SOrder3{Action = MTPA_OrdrActn.MTPA_OrdrActnBuy, Quantity = 5, Category = MTPA_OrdrCtgry.MTPA_OrderCategoryRegular, Type = MTPA_OrdrType.MTPA_OrdrTypeMarket}, checker);
            // Submitting and reporting the state change does not create a position; only fills do.
            order.Submitted();
            orders.OrderStateChanged(order);
            Assert.IsTrue(! positions.Any());

            // Kill order, position must be unchanged
            order.Cancel();
            orders.OrderStateChanged(order);
            Assert.IsTrue(! positions.Any());

            // Fully filled first position
            int filled = 2;
            // Filled takes the offered contracts by ref and leaves in it what the order could not
            // take: 2 and then 1 of the 5 fit fully.
            order.Filled(ref filled, 12.5);
            Assert.AreEqual(0, filled);
            Assert.IsTrue(positions.Any());
            var pos = positions.First();
            Assert.AreEqual(s_instr, pos.Symbol);
            Assert.AreEqual(s_acc, pos.AccountName);
            Assert.AreEqual(2, pos.MP);
            Assert.AreEqual(12.5, pos.AvgPrice);

            // Fully filled second position
            filled = 1;
            order.Filled(ref filled, 15.0);
            Assert.AreEqual(0, filled);
            pos = positions.First();
            Assert.AreEqual(s_instr ,pos.Symbol);
            Assert.AreEqual(s_acc, pos.AccountName);
            Assert.AreEqual(3, pos.MP);
            Assert.AreEqual(Utils.CalcAvgFillPrice(2, 12.5, 1, 15.0), pos.AvgPrice);

            // Fully filled third position
            filled = 10;
            // Only 2 of the offered 10 fit the remaining quantity of the 5-lot order, so 8 are
            // returned.
            order.Filled(ref filled, 15.0);
            Assert.AreEqual(8, filled);
            pos = positions.First();
            Assert.AreEqual(s_instr ,pos.Symbol);
            Assert.AreEqual(s_acc, pos.AccountName);
            Assert.AreEqual(5, pos.MP);
            // (2·12.5 + 1·15 + 2·15) / 5 = 70 / 5 = 14.
            Assert.AreEqual((2 * 12.5 + 1 * 15.0 + 2*15.0)/5, pos.AvgPrice);

            // Start of position closing, plain situation
            var order2 = new OrderObject(2, s_instr, s_acc, 
               new MTPA_SOrder3{Action = MTPA_OrdrActn.MTPA_OrdrActnSell, Quantity = 5, Category = MTPA_OrdrCtgry.MTPA_OrderCategoryRegular, Type = MTPA_OrdrType.MTPA_OrdrTypeMarket}, checker);
            order2.Submitted();
            orders.OrderStateChanged(order2);

            // Position must be unchanged before fills has been wroten to the order
            pos = positions.First();
            Assert.AreEqual(s_instr, pos.Symbol);
            Assert.AreEqual(s_acc, pos.AccountName);
            Assert.AreEqual(5, pos.MP);
            Assert.AreEqual((2 * 12.5 + 1 * 15.0 + 2 * 15.0) / 5, pos.AvgPrice);

            // Fully close position
            filled = 5;
            // Selling all 5 brings the position to 0, and a flat position is removed from the
            // collection.
            order2.Filled(ref filled, 5.0);
            Assert.AreEqual(0, filled);
            Assert.IsTrue(! positions.Any());
         }
      }

      /// <summary>
      /// Fills an order for 5 while a separate Positions instance over the host is alive, and
      /// checks only that Filled does not throw.
      /// </summary>
      [Test]
      public void FillWithNoPositionListenerIsNoError()
      {
         using (var host = (IBrokerHost)ConnectedBroker())
         using (var positions = new Positions(host))
         {
            var checker = new OrdersProcessor.PerSymbolOrderProcessor(host, s_instr, ((Broker)host).OrdersProcessor);
            var order = new OrderObject(1, s_instr, s_acc,
               new MTPA_SOrder3 {Action = MTPA_OrdrActn.MTPA_OrdrActnBuy, Quantity = 5, Category = MTPA_OrdrCtgry.MTPA_OrderCategoryRegular, Type = MTPA_OrdrType.MTPA_OrdrTypeMarket }, checker);
            int filled = 5;
            Assert.DoesNotThrow(() => order.Filled(ref filled, 10));
         }
      }

      [Test]
      public void OpenPLTest()
      {
         using (var host = (IBrokerHost)ConnectedBroker())
         {
            var positions = host.Positions;
            int events_count = 0;
            Position last_changed_position = default(Position);
            // Counts Changed events and keeps the first position of the last batch, so each fill
            // or quote change can be checked for exactly one event.
            positions.Changed += delegate(Position[] items)
            {
               ++events_count;
               last_changed_position = items.First();
            };
            
            var orders = host.OrdersAcceptor;
            var checker = new OrdersProcessor.PerSymbolOrderProcessor(host, s_instr, ((Broker)host).OrdersProcessor);

            Assert.IsTrue(!positions.Any());

            // Creating order, position must be unchanged
            var order = new OrderObject(1, s_instr, s_acc,
               new MTPA_SOrder3 {Action = MTPA_OrdrActn.MTPA_OrdrActnBuy, Quantity = 5, Category = MTPA_OrdrCtgry.MTPA_OrderCategoryRegular, Type = MTPA_OrdrType.MTPA_OrdrTypeMarket }, checker);
            int filled = 5/*FullFill*/;
            order.Filled(ref filled, 10);

            Assert.IsTrue(positions.Any());
            Assert.AreEqual(1, events_count);
            var pos = positions.First();
            Assert.AreEqual(s_instr, pos.Symbol);
            Assert.AreEqual(s_acc, pos.AccountName);
            Assert.AreEqual(5, pos.MP);
            Assert.AreEqual(10, pos.AvgPrice);
            Assert.AreEqual(0, pos.OpenPL);

            // Catch takes a reference on the symbol, which is released at the end of the test.
            var symbol = (SymbolObject)host.SymbolsProvider.Catch(s_instr);
            // Last trade 5 against 5 long at 10 gives BigPointValue · 5 · (5 − 10) and one more
            // Changed event.
            symbol.LastTrade = new RTTick<double>(5.0, 100);
            Assert.AreEqual(2, events_count);
            pos = positions.First();
            var expected_open_pl = s_instr.Info.BigPointValue * 5 * -5;
            Assert.AreEqual(expected_open_pl, pos.OpenPL);
            // The test expects the bid of 3 to set open P/L once it arrives: BigPointValue · 5 ·
            // (3 − 10).
            symbol.LastBid = new RTTick<double>(3, 100);
            Assert.AreEqual(3, events_count);
            expected_open_pl = s_instr.Info.BigPointValue * 5 * -7;
            Assert.AreEqual(expected_open_pl, pos.OpenPL);

            host.SymbolsProvider.Release(symbol.Info);
         }
      }
   }
}
