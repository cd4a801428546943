/*
 * Shared helpers for the engine: averaging fills by quantity, turning a double into a
 * PowerLanguage price scaled to an instrument, mapping currency names onto the host's enum, and
 * stopping timers.
 */
namespace PaperTrading.Engine
{
   using System;
   using System.Diagnostics;
   using System.Threading;
   using ATPluginInterfaceInterop;

   static class Utils
   {
      public const double DEFAULT_BALANCE_VALUE = 100000;

      /// <summary>
      /// Disposes the timer and waits up to ms for a callback that is still running.
      /// </summary>
      public static void Dispose(Timer timer, int ms)
      {
         var done = new ManualResetEvent(false);
         // The wait happens only when Dispose accepts the handle to signal.
         if (timer.Dispose(done))
            done.WaitOne(ms);
      }

      /// <summary>
      /// "USD" gives MTPA_McSymbolCurrencyUSD; a currency the host does not know gives None.
      /// </summary>
      public static MTPA_MCSymbolCurrency CurrencyCodeFromString(string currency)
      {
         MTPA_MCSymbolCurrency code;
         // The name is prefixed, so "USD" becomes "MTPA_McSymbolCurrencyUSD" before parsing.
         return Enum.TryParse("MTPA_McSymbolCurrency" + currency, out code) ? code : MTPA_MCSymbolCurrency.None;
      }

      public static double CalcAvgFillPrice(int mp1, double avg1, int mp2, double avg2)
      {
         // Quantity-weighted average: 2 at 12.5 and 1 at 15 give 40 / 3 ≈ 13.333; a total of zero,
         // such as 5 and −5, gives 0 instead of dividing by zero.
         return mp1 + mp2 == 0 ? 0 : (mp1 * avg1 + mp2 * avg2) / (mp1 + mp2);
      }

      public static PowerLanguage.Price MakePrice(Instrument symbol, double price)
      {
         // The tick size is 1 / PriceScale with MinMove as its multiple; when either is not
         // positive the asserts fire and 1 is used in its place.
         if (symbol.Info.PriceScale > 0 && symbol.Info.MinMove > 0)
            return new PowerLanguage.Price(price, new PowerLanguage.PriceCtx(1 / symbol.Info.PriceScale, symbol.Info.MinMove));
         Trace.Assert(symbol.Info.PriceScale > 0);
         Trace.Assert(symbol.Info.MinMove > 0);
         return new PowerLanguage.Price(price, new PowerLanguage.PriceCtx(symbol.Info.PriceScale > 0 ? 1 / symbol.Info.PriceScale : 1, symbol.Info.MinMove > 0 ? symbol.Info.MinMove : 1));
      }

      public static RTTick<PowerLanguage.Price> Convert(this RTTick<double> _tick, Instrument symbol)
      {
         // Keeps the volume and rescales only the price to the instrument.
         return new RTTick<PowerLanguage.Price>(MakePrice(symbol, _tick.Price), _tick.Volume);
      }
   }
}
