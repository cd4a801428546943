/*
 * A value type that pairs a price of any type with a traded or quoted volume.
 */
namespace PaperTrading.Engine
{
   struct RTTick<TPrice>
   {
      public TPrice Price;
      public int Volume;

      public RTTick(TPrice price, int volume)
      {
         Price = price;
         Volume = volume;
      }
   }
}
