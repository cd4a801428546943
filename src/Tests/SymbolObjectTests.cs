/*
 * Integration test that reads ticks through Symbols. It catches a fixed forex instrument from a
 * mock data feed provider using a synchronous mock host, records the latest ask, bid and trade
 * ticks, waits about ten seconds, and passes if any one of them arrived. Handlers are detached,
 * the instrument released and the provider disposed even when the assertion fails.
 */
using NUnit.Framework;

namespace PaperTrading.Engine.Tests
{
    [TestFixture]
    public class SymbolObjectTests
    {
        public static readonly Instrument testInstrument = new Instrument(new ATPluginInterfaceInterop.MTPA_MCSymbolInfo2()
        {
            SymbolName = "USD/RUB",
            SymbolCategory = ATPluginInterfaceInterop.MTPA_MCSymbolCategories.Forex,
            SymbolExchange = "FOREX",
            PriceScale = 0.0001,
            BigPointValue = 1000.0,
            MinMove = 5
        });

        /// <summary>
        /// Nullable so that HasValue shows whether a tick of that kind ever arrived; each handler
        /// overwrites the field with the newest tick.
        /// </summary>
        RTTick<double>? Ask;
        RTTick<double>? Bid;
        RTTick<double>? Trade;

        [Test]
        public void GetData()
        {
            ISymbolsProvider symbols = new Symbols(
              new TestData.DataFeedProviderMock("LMAX"),
              new MockBrokerHost(true));
            ISymbolObject _s = symbols.Catch(testInstrument);
            _s.OnAsk += new TRealTime(_symbolObject_OnAsk);
            _s.OnBid += new TRealTime(_symbolObject_OnBid);
            _s.OnTrade += new TRealTime(_symbolObject_OnTrade);

            try
            {
                // Fixed wait of 1000 × 10 ms, about 10 seconds, with no early exit once a tick
                // arrives.
                for (int i = 0; i < 1000; i++)
                {
                    System.Threading.Thread.Sleep(10);
                }
                Assert.IsTrue(Ask.HasValue || Bid.HasValue || Trade.HasValue, "Проверить что в базе есть символ USD/RUB Forex LMAX");
            }
            finally
            {
                // Removing a freshly built delegate works because delegate equality compares
                // target and method.
                _s.OnAsk -= new TRealTime(_symbolObject_OnAsk);
                _s.OnBid -= new TRealTime(_symbolObject_OnBid);
                _s.OnTrade -= new TRealTime(_symbolObject_OnTrade);

                // Releases the reference taken by Catch before disposing the provider, whether
                // or not ticks arrived.
                symbols.Release(testInstrument);
                symbols.Dispose();
            }
        }

        void _symbolObject_OnAsk(string BrokerSymbolName, RTTick<double> tick)
        {
            Ask = tick;
        }

        void _symbolObject_OnBid(string BrokerSymbolName, RTTick<double> tick)
        {
            Bid = tick;
        }

        void _symbolObject_OnTrade(string BrokerSymbolName, RTTick<double> tick)
        {
            Trade = tick;
        }
    }
}
