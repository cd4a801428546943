/*
 * Reference-counted live quote feed for one instrument. At construction it asks the data loader
 * for the symbol's settings; only when settings are found is the symbol marked as existing, and
 * only an existing symbol ever subscribes. The first Catch subscribes to status-line last quotes
 * through BeginLoadData, Release unsubscribes when the count falls to zero, and Dispose
 * unsubscribes once whatever the count. Each completed callback writes ask, bid and last trade
 * into the base class properties, whose setters queue the change events.
 */
namespace PaperTrading.Engine
{
   using System;
   using System.Diagnostics;
   using ATPluginInterfaceInterop;
   using PaperTrading.DataLoaderProxy;
   using PowerLanguage;

   [Serializable]
	sealed class SymbolObject : SymbolObjectBase
	{
      #region Construction

      /// <summary>
      /// The base constructor has stored the instrument and provider before supplementSymbolInfo
      /// runs, which reads both.
      /// </summary>
      public SymbolObject(CDataLoaderProxy data_loader, Instrument mInstrument, IDataFeedProvider datafeed_provider, IBrokerHost host)
            : base(mInstrument, datafeed_provider, host)
      {
         m_data_loader = data_loader;
         supplementSymbolInfo();
      }

      #endregion

		#region ISymbolObject Members

      public override void Catch()
		{
			// Only the step from 0 to 1 subscribes; a failure is logged and swallowed, and the
			// count stays raised, so later Catch calls do not retry until the count has gone back
			// to zero.
			if (1 == ++RefCount)
         {
            try
            {
               subscribe();
            }
            catch
            {
               Debug.WriteLine("{0} subscribe error", Info.Info.SymbolName);
            }
         }
		}

		/// <summary>
		/// Raises the count without subscribing, so a first reference taken through AddRef instead
		/// of Catch leaves the symbol unsubscribed.
		/// </summary>
		public override int AddRef()
		{
         return ++RefCount;
		}

      public override int Release()
		{
			// Unsubscribes only when the count lands exactly on zero; the current count is
			// returned either way.
			if (0 == --RefCount)
         {
            try
            {
               unsubscribe();
            }
            catch
            {
               Debug.WriteLine("{0} unsubscribe error", Info.Info.SymbolName);
            }
         }
         return RefCount;
		}

		#endregion

		#region IDisposable Members

      public override void Dispose()
		{
         // The flag makes a second Dispose a no-op; Release can still call unsubscribe afterwards,
         // which does nothing once m_result is null.
         if (disposed) 
            return;
         disposed = true;
         try
         {
            unsubscribe();
         }
         catch
         {
            Debug.WriteLine("{0} unsubscribe error", Info.Info.SymbolName);
         }
		}

		#endregion

		#region Data Loader Subscription

      private void subscribe()
      {
         // Request is rebuilt on every read, so its dates follow the current clock.
         Trace.TraceInformation("subscribe:" + Request.RTSymbol + (isSymbolExist ? ",exist" : ",not exist"));
         // A symbol without loader settings never subscribes, so m_result stays null and
         // unsubscribe does nothing.
         if(isSymbolExist)
            m_result = m_data_loader.BeginLoadData(Request, DataCallBack, null);
      }

      /// <summary>
      /// Build request for last quotes subscription
      /// </summary>
      private InstrumentDataRequest Request
      {
         get
         {
            var symbol = m_instrument.Info.SymbolName;
            var SubInstrument = String.Empty;
            var exchange = m_instrument.Info.SymbolExchange;
            var category = m_instrument.Info.SymbolCategory; 

            // The request covers the last day at daily resolution; the fields set below ask for
            // realtime status-line last quotes from the provider's feed.
            var resolution = new Resolution { Size = 1, Type = PowerLanguage.EResolution.Daily };
            return new InstrumentDataRequest(
               symbol, SubInstrument, exchange, category,
               resolution,
               DateTime.Now.AddDays(-1),
               DateTime.Now)
                {
                   DataFeed = m_datafeed_provider.DataFeed,
                   StatusLineMode = SubscribeStatusLineMode.RealtimeSL,
                   QuoteField = RequestQuoteField.LastQuotes
                };
         }
      }

      private void DataCallBack(IDataLoaderResult Result)
      {
         // Only DataComplete events that carry status-line data are used; any other event is
         // ignored.
         if (Result.Event == DataLoadedEvent.DataComplete)
         {
            if (Result.SLData != null)
            {
               var sl = Result.SLData.Value;
               // Each side is replaced only when present, and a missing volume becomes 0; a side
               // absent from this update keeps its previous tick.
               if (sl.Ask != null)
                  LastAsk = new RTTick<double>(sl.Ask.Value, sl.AskVolume != null ? sl.AskVolume.Value : 0);
               if (sl.Bid != null)
                  LastBid = new RTTick<double>(sl.Bid.Value, sl.BidVolume != null ? sl.BidVolume.Value : 0);
               if (sl.Last != null)
                  LastTrade = new RTTick<double>(sl.Last.Value, sl.LastVolume != null ? sl.LastVolume.Value : 0);
               
               // The flag is re-read from the registry at most every ten seconds, so switching
               // tracing on can take that long to show.
               if (needTraceRT)
               {
                  // A side not quoted yet is traced as 0:0.
                  Trace.TraceInformation("{0}\tASK={1}:{2}\tBID={3}:{4}\tTRD={5}:{6}", m_instrument.Info.SymbolName, LastAsk.GetValueOrDefault().Price, LastAsk.GetValueOrDefault().Volume, LastBid.GetValueOrDefault().Price, LastBid.GetValueOrDefault().Volume, LastTrade.GetValueOrDefault().Price, LastTrade.GetValueOrDefault().Volume);
               }
            }
         }
      }

      private void unsubscribe()
      {
         // m_result is null while not subscribed; clearing it after EndLoadData makes a second
         // call do nothing.
         if (m_result != null)
         {
            // Request is rebuilt here only for the RTSymbol shown in the trace.
            Trace.TraceInformation("unsubscribe:" + Request.RTSymbol);
            m_data_loader.EndLoadData(m_result);
            m_result = null;
         }
      }

      #endregion

      #region Implementation

      private void supplementSymbolInfo()
      {
         var symbol_info = m_instrument.Info;
         try
         {
            // For the feed named by s_IB, index futures are looked up as plain futures; an
            // exception here is logged and the lookup goes on with the category as it was.
            if (m_datafeed_provider != null && m_datafeed_provider.DataFeed == s_IB && symbol_info.SymbolCategory == MTPA_MCSymbolCategories.MTPA_McSymbolCategoryIdxFut)
               symbol_info.SymbolCategory = MTPA_MCSymbolCategories.MTPA_McSymbolCategoryFuture;
         }
         catch (Exception ex)
         {
            Debug.WriteLine(ex.Message);
         }
         CSymbolSettings settings = m_data_loader.GetSymbolSettings(m_datafeed_provider.DataFeed,
                                                                    symbol_info.SymbolName,
                                                                    castCategory(symbol_info.SymbolCategory),
                                                                    symbol_info.SymbolExchange);
         // With no settings the instrument is kept unchanged and isSymbolExist stays false;
         // otherwise price scale, big point value and min move come from the loader and
         // m_instrument is replaced by a new Instrument built from the updated info.
         if (settings != null)
         {
            symbol_info.PriceScale = settings.PriceScale;
            symbol_info.BigPointValue = settings.BigPointValue;
            symbol_info.MinMove = settings.MinMove;
            m_instrument = new Instrument(symbol_info);
            isSymbolExist = true;
         }
      }

      /// <summary>
      /// Maps each interop category to the loader's enum by matching name, StockIndx to stkIndx
      /// included; any unlisted value gives bad_category.
      /// </summary>
      private ESymbolCategory castCategory(MTPA_MCSymbolCategories symbolCategory)
      {
         switch (symbolCategory)
         {
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryCommIndx:
               return ESymbolCategory.CommIndx;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryCommStk:
               return ESymbolCategory.CommStk;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryCommVal:
               return ESymbolCategory.CommVal;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryFuture:
               return ESymbolCategory.Future;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryIdxFut:
               return ESymbolCategory.IdxFut;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryIndx:
               return ESymbolCategory.Indx;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryMutualFund:
               return ESymbolCategory.MutualFund;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryOption:
               return ESymbolCategory.Option;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryPrivateStock:
               return ESymbolCategory.PrivateStock;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryStock:
               return ESymbolCategory.Stock;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryStockIndx:
               return ESymbolCategory.stkIndx;
            case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryVal:
               return ESymbolCategory.Val;
            default:
               return ESymbolCategory.bad_category;
         }
      }
      
      #endregion

		#region Private Data

		private readonly CDataLoaderProxy m_data_loader;

      /// <summary>
      /// Handle of the running load, non-null only between a subscribe that started and the next
      /// unsubscribe.
      /// </summary>
      private IDataLoaderResult m_result;

		/// <summary>
		/// Catch and AddRef raise it and Release lowers it; subscription follows its 0 to 1 and 1
		/// to 0 steps.
		/// </summary>
		int RefCount;
      volatile bool disposed;
      bool isSymbolExist = false;
      /// <summary>
      /// Compared with the provider's DataFeed name in supplementSymbolInfo.
      /// </summary>
      private const string s_IB = "Interactive Brokers";

		#endregion
	}
}
