/*
 * Tests that a broker saves its positions and working orders to a profile and that a later broker
 * on that profile brings them back. Each test writes state with one broker, saved through Flush or
 * Disconnect, disposes it, and opens a second broker through Reconnected on the same profile name
 * to check what returned. Each test uses its own profile name, so their saved states stay apart.
 */
namespace PaperTrading.Engine.Tests
{
   using System.Linq;
   using ATPluginInterfaceInterop;
   using NUnit.Framework;

   [TestFixture]
   public class SavedStateTests : TestData
   {
      /// <summary>
      /// A broker of a later session on the profile: connected natively, with the test symbol.
      /// </summary>
      static Broker Reconnected(string profile)
      {
         var broker = (Broker)Factory.CreateForTests(new DataFeedProviderMock(s_datafeed_name));
         ((Symbols)broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
         broker.Connect(profile, true, true);
         return broker;
      }

      /// <summary>
      /// Saves to the profile, for each account, a position long 5 at 11 and a working buy limit
      /// 10 at 9; returns the last order's id.
      /// </summary>
      static int SavePositionsAndOrders(string profile, params string[] accounts)
      {
         using (var broker = ConnectedBroker(profile))
         {
            broker.AccountInfo = AccountsInfoSerializer.Serialize(accounts.Select(_1 => new AccountInfo { Name = _1, Currency = "USD", Balance = 1000 }).ToArray());
            var symbol = ((Symbols)broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
            var limit = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
            limit.LimitPrice = 9;
            // An ask of 11 for 5 contracts per account lets each account's market buy of 5 fill at
            // 11; each buy limit at 9 stays below that ask and keeps working.
            symbol.LastAsk = new RTTick<double>(11, 5 * accounts.Length);
            int id = 0;
            foreach (var account in accounts)
            {
               broker.PlaceOrder(s_instr, account, MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Market, 5).Info);
               // id ends as the last account's limit order.
               id = broker.PlaceOrder(s_instr, account, limit);
            }
            // Flush saves before the using block disposes the broker.
            broker.Flush();
            return id;
         }
      }

      [Test]
      public void ConnectBringsBackPositionsAndResumesOrders()
      {
         int id = SavePositionsAndOrders("SavedState", s_acc);
         using (var broker = Reconnected("SavedState"))
         {
            var position = broker.Positions.Single();
            Assert.AreEqual(5, position.MP);
            Assert.AreEqual(11, position.AvgPrice);
            var order = broker.Orders.Single();
            Assert.AreEqual(id, order.OrderID);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Working, order.Status);

            // The order works again: an ask at its limit fills it.
            ((SymbolObjectBase)broker.SymbolsProvider.Get(s_instr)).LastAsk = new RTTick<double>(9, 10);
            Assert.AreEqual(15, broker.Positions.Single().MP);
         }
      }

      [Test]
      public void DisconnectCompletesPartlyFilledOrdersBeforeSaving()
      {
         using (var broker = ConnectedBroker("Disconnect"))
         {
            var symbol = ((Symbols)broker.SymbolsProvider).RegisterSymbol(s_instr, DefaultSymbol);
            Order last = null;
            broker.Orders.Changed += items => last = items[0];
            var limit = MakeOrder(MTPA_OrdrActn.MTPA_OrdrActn_Buy, MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit, 10).Info;
            limit.LimitPrice = 9;
            broker.PlaceOrder(s_instr, s_acc, limit);
            // A trade of 4 at the limit price fills 4 of the 10.
            symbol.LastTrade = new RTTick<double>(9, 4);
            Assert.AreEqual(4, last.FilledContracts);

            // Disconnect fills the other 6 before saving, so the order ends filled at 10.
            broker.Disconnect();
            Assert.AreEqual(10, last.FilledContracts);
            Assert.AreEqual(MTPA_OrdrsStatus.MTPA_OrdrStts_Filled, last.Status);
            // A flush after the disconnect keeps what the disconnect saved.
            broker.Flush();
         }
         using (var broker = Reconnected("Disconnect"))
         {
            // The saved state holds the full 10-contract position and no working order.
            Assert.AreEqual(10, broker.Positions.Single().MP);
            Assert.IsFalse(broker.Orders.Any());
         }
      }

      [Test]
      public void ClearRemovesSavedPositionsAndOrdersOfTheAccountOnly()
      {
         SavePositionsAndOrders("Clear", "other", s_acc);
         using (var broker = (Broker)Factory.CreateForTests(new DataFeedProviderMock(s_datafeed_name)))
         {
            // Connected with both flags false; only s_acc's saved state is cleared, and Flush
            // writes the result.
            broker.Connect("Clear", false, false);
            broker.Clear(s_acc);
            broker.Flush();
         }
         using (var broker = Reconnected("Clear"))
         {
            // The other account keeps its position and order, and s_acc remains an account.
            Assert.AreEqual("other", broker.Positions.Single().AccountName);
            Assert.AreEqual("other", broker.Orders.Single().AccountName);
            Assert.IsTrue(broker.Accounts.Contain(s_acc));
         }
      }
   }
}
