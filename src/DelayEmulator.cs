/*
 * Blocks the calling thread for a random number of milliseconds drawn from the host's persisted
 * minimum and maximum communication delay, or returns at once when the host has no persistent
 * data.
 */
namespace PaperTrading.Engine
{
   using System;
   using System.Threading;

   class DelayEmulator
   {
      public DelayEmulator(IBrokerHost _Host)
      {
         Host = _Host;
      }

      public void MakeCommunicationDelay()
      {
         Thread.Sleep(GenerateCommunicationDelay());
      }

      private int GenerateCommunicationDelay()
      {
         var persistent_data = Host.PersistentData;
         if (persistent_data == null)
            return 0;
         return Generator(persistent_data.Settings.MinCommunicationDelay,
                          persistent_data.Settings.MaxCommunicationDelay);
      }

      private int Generator(int Min, int Max)
      {
         // Next excludes Max, so the default bounds of 100 and 1000 give 100 to 999 ms, and Min
         // must not exceed Max.
         return new Random().Next(Min, Max);
      }

      private readonly IBrokerHost Host;
   }
}
