namespace PaperTrading.Engine.Tests
{
   using System;
   using NUnit.Framework;

   [TestFixture]
   public class BrokerTests
   {
      [Test]
      public void Create()
      {
         var broker = Factory.CreateForTests(new TestData.DataFeedProviderMock("some_feed"));
         ((IDisposable)broker).Dispose();
      }
   }
}
