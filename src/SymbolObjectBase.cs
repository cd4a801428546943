/*
 * Holds an instrument with its last trade, ask and bid, and raises OnTrade, OnAsk or OnBid when a
 * setter receives a non-null tick that differs from the stored one. The event is not raised
 * inline: a notify call is queued on the host's Channel through DoAsync, and nothing is queued
 * when there is no channel or no subscriber at the time of the set. needTraceRT reads a registry
 * flag, at most every ten seconds, that subclasses check before tracing quotes. Subclasses supply
 * reference counting and disposal.
 */
namespace PaperTrading.Engine
{
   using System;
   using System.Diagnostics;
   using Microsoft.Win32;
   using PaperTrading;
   using ProductPathInfo;

   [Serializable]
	abstract class SymbolObjectBase : ISymbolObject, IDisposable
	{
      protected Instrument m_instrument;
      protected readonly IDataFeedProvider m_datafeed_provider;
      private readonly IBrokerHost m_host;

      protected RTTick<double>? m_last_trade;
      protected RTTick<double>? m_last_ask;
      protected RTTick<double>? m_last_bid;

      protected SymbolObjectBase(Instrument mInstrument, IDataFeedProvider datafeed_provider, IBrokerHost host)
      {
         m_instrument = mInstrument;
         m_datafeed_provider = datafeed_provider;
         m_host = host;
      }

      public Instrument Info
      {
         get { return m_instrument; }
      }

      public string SymbolName { get; set; }

		public abstract void Catch();
		public abstract int AddRef();
		public abstract int Release();
		public abstract void Dispose();

      public event TRealTime OnTrade;
      public event TRealTime OnAsk;
      public event TRealTime OnBid;

      private DateTime _lastScanRegistryTime = DateTime.MinValue;

      protected bool needTraceRT
      {
         get
         {
            const string cRegPath = @"\TraderServer\Systems";
            // The first read always scans because the last scan time starts at DateTime.MinValue;
            // between scans the cached value is returned.
            if (DateTime.Now.Subtract(_lastScanRegistryTime).TotalSeconds >= 10)
            {
               try
               {
                  using (RegistryKey registryHKCU = Registry.CurrentUser.OpenSubKey(ProductPathInfo.RegisterPath + cRegPath, true))
                  {
                     // CreateSubKey opens or creates the PaperTrader key, and a missing TraceRT
                     // value is written as DWORD 0 so the flag starts off; any failure is traced,
                     // the cached flag is kept, and the scan time still advances, so the next
                     // attempt waits another ten seconds.
                     using (RegistryKey ProjectKey = registryHKCU.CreateSubKey("PaperTrader"))
                     {
                        if (ProjectKey != null)
                        {
                           if (ProjectKey.GetValue("TraceRT") == null)
                              ProjectKey.SetValue("TraceRT", 0u, RegistryValueKind.DWord);
                           int v = (int)ProjectKey.GetValue("TraceRT");
                           _traceRT = v != 0;
                        }
                     }
                  }
               }
               catch (Exception ex)
               {
                  Trace.TraceError(ex.Message);
               }
               _lastScanRegistryTime = DateTime.Now;
            }
            return _traceRT;
         }
      }

      private bool _traceRT = false;
      #region Handlers

      private void notifyTrade(RTTick<double>? value)
      {
         // Subscribers are checked again when the queued call runs, since they can change between
         // queueing and running; the tick sent is the one captured at set time.
         if (value.HasValue && OnTrade != null)
            OnTrade(SymbolName, value.Value);
      }

      private void notifyBid(RTTick<double>? value)
      {
         if (value.HasValue && OnBid != null)
            OnBid(SymbolName, value.Value);
      }

      private void notifyAsk(RTTick<double>? value)
      {
         if (value.HasValue && OnAsk != null)
            OnAsk(SymbolName, value.Value);
      }

      #endregion

      public RTTick<double>? LastTrade
      {
         get { return m_last_trade; }
          internal set
          {
              var oldValue = m_last_trade;
              m_last_trade = value;
              // Nullable Equals compares both Price and Volume, so (5.0, 100) followed by (5.0,
              // 200) still notifies; setting null stores null without an event.
              if (OnTrade != null && !oldValue.Equals(value) && value.HasValue && m_host.Channel != null)
              {
              m_host.Channel.DoAsync(() => notifyTrade(value));
              }
          }
      }

      public RTTick<double>? LastAsk
      {
         get { return m_last_ask; }
          internal set
          {
              RTTick<double>? oldValue = m_last_ask;
              m_last_ask = value;
              if (OnAsk != null && !oldValue.Equals(value) && value.HasValue && m_host.Channel != null)
                  m_host.Channel.DoAsync(() => notifyAsk(value));
          }
         
      }

      public RTTick<double>? LastBid
      {
         get { return m_last_bid; }
          internal set
          {
              RTTick<double>? oldValue = m_last_bid;
              m_last_bid = value;
              if (OnBid != null && !oldValue.Equals(value) && value.HasValue && m_host.Channel != null)
                  m_host.Channel.DoAsync(() => notifyBid(value));
          }
      }
   }
}
