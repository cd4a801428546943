/*
 * Hands out the engine's broker and data source behind their interfaces; the test variant passes
 * true as the broker's extra constructor argument.
 */
namespace PaperTrading.Engine
{
   using PaperTrading;

   public static class Factory
   {
      public static IBroker Create(IDataFeedProvider Provider)
      {
         return new Broker(Provider);
      }

        public static IBroker CreateForTests(IDataFeedProvider Provider)
        {
            return new Broker(Provider, true);
        }

      public static IDataSource Create()
      {
         return new DataSource();
      }
   }
}
