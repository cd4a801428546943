namespace PaperTrading.Engine
{
   using System;
   using System.Diagnostics;

   static class Utils
   {
      public static double CalcAvgFillPrice(int mp1, double avg1, int mp2, double avg2)
      {
         return mp1 + mp2 == 0 ? 0 : (mp1 * avg1 + mp2 * avg2) / (mp1 + mp2);
      }

      public static PowerLanguage.Price MakePrice(Instrument symbol, double price)
      {
         if (symbol.Info.PriceScale > 0 && symbol.Info.MinMove > 0)
            return new PowerLanguage.Price(price, new PowerLanguage.PriceCtx(1 / symbol.Info.PriceScale, symbol.Info.MinMove));
         Trace.Assert(symbol.Info.PriceScale > 0);
         Trace.Assert(symbol.Info.MinMove > 0);
         return new PowerLanguage.Price(price, new PowerLanguage.PriceCtx(symbol.Info.PriceScale > 0 ? 1 / symbol.Info.PriceScale : 1, symbol.Info.MinMove > 0 ? symbol.Info.MinMove : 1));
      }

      public static RTTick<PowerLanguage.Price> Convert(this RTTick<double> _tick, Instrument symbol)
      {
         return new RTTick<PowerLanguage.Price>(MakePrice(symbol, _tick.Price), _tick.Volume);
      }
   }
}
