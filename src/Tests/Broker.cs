namespace PaperTrading.Engine.Tests
{
   using System;
   using NUnit.Framework;

   [TestFixture]
   public class Broker
   {
      [Test]
      public void Create()
      {
         var broker = Factory.CreateForTests(new DataFeedProviderMock("some_feed"));
         ((IDisposable)broker).Dispose();
      }
   }
}
