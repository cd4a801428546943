namespace PaperTrading.Engine
{
   using ATPluginInterfaceInterop;
   using PaperTrading;
   using SimplesNET;
   using System.Security.Cryptography.X509Certificates;
   using IxteTo;
   using IxteTo.ActiveObject;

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
