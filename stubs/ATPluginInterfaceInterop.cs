// Stand-in for the host platform's plug-in interface types (ATPluginInterfaceInterop); a second
// name for the same thing is an alias with the same value.
using System;

namespace ATPluginInterfaceInterop
{
    public enum MTPA_OrdrActn
    {
        MTPA_OrdrActnBuy = 1,
        MTPA_OrdrActnSell,
        MTPA_OrdrActn_Buy = MTPA_OrdrActnBuy,
        MTPA_OrdrActn_Sell = MTPA_OrdrActnSell,
    }

    public enum MTPA_OrdrCtgry
    {
        MTPA_MarketOrdr = 1,
        MTPA_LimitOrdr,
        MTPA_StopOrdr,
        MTPA_StopLimitOrdr,
        MTPA_OrdrCtgry_Market = MTPA_MarketOrdr,
        MTPAOC_Regular = MTPA_MarketOrdr,
        MTPA_OrderCategoryRegular = MTPA_MarketOrdr,
        MTPA_OrdrCtgry_Limit = MTPA_LimitOrdr,
        MTPA_OrdrCtgry_Stop = MTPA_StopOrdr,
        MTPA_OrdrCtgry_StopLimit = MTPA_StopLimitOrdr,
    }

    public enum MTPA_OrdrType
    {
        MTPAOT_Market = 1,
        MTPA_OrdrTypeMarket = MTPAOT_Market,
    }

    public enum MTPA_OrdrTimeInForce
    {
        /// The default; PlaceOrder turns it into a day order.
        MTPA_UnknwonTIF = 0,
        MTPA_Day,
    }

    public enum MTPA_OrdrsStatus
    {
        /// The default: some orders are never marked submitted and must still count as working.
        MTPAOS_SUBMITTED = 0,
        MTPA_FilledSts,
        MTPAOS_PRTLY_FILLED,
        MTPAOS_CANC_BROKER,
        MTPAOS_REJECTED,
        MTPA_OrdrStts_Working = MTPAOS_SUBMITTED,
        MTPA_OrdrStts_Filled = MTPA_FilledSts,
        MTPA_OrdrStts_PartFilled = MTPAOS_PRTLY_FILLED,
        MTPA_OrdrStts_Canceled = MTPAOS_CANC_BROKER,
        MTPA_RejectedSts = MTPAOS_REJECTED,
    }

    public enum MTPA_ErrorCodes
    {
        MTPAEC_OK = 0,
        MTPAEC_BROKER_ORDER_REJECTED,
    }

    [Flags]
    public enum MTPA_ModifiableOrderFields
    {
        MTPA_OrdrMF_Quantity = 1,
        MTPA_OrdrMF_LimitPrice = 2,
        MTPA_OrdrMF_StopPrice = 4,
    }

    public enum MTPA_MCSymbolCurrency
    {
        None = 0,
        MTPA_McSymbolCurrencyUSD,
        MTPA_McSymbolCurrencyEUR,
        MTPA_McSymbolCurrencyGBP,
        MTPA_McSymbolCurrencyJPY,
        MTPA_McSymbolCurrencyCHF,
        MTPA_McSymbolCurrencyRUB,
    }

    public enum MTPA_MCSymbolCategories
    {
        MTPA_McSymbolCategoryFuture = 1,
        MTPA_McSymbolCategoryIdxFut,
        MTPA_McSymbolCategoryCommIndx,
        MTPA_McSymbolCategoryCommStk,
        MTPA_McSymbolCategoryCommVal,
        MTPA_McSymbolCategoryIndx,
        MTPA_McSymbolCategoryMutualFund,
        MTPA_McSymbolCategoryOption,
        MTPA_McSymbolCategoryPrivateStock,
        MTPA_McSymbolCategoryStock,
        MTPA_McSymbolCategoryStockIndx,
        /// Currencies (forex pairs).
        MTPA_McSymbolCategoryVal,
        MTPAMCSC_Stock = MTPA_McSymbolCategoryStock,
        Forex = MTPA_McSymbolCategoryVal,
    }

    [Serializable]
    public struct MTPA_SOrder3
    {
        public MTPA_OrdrActn Action;
        public MTPA_OrdrCtgry Category;
        public MTPA_OrdrType Type;
        public int Quantity;
        public MTPA_OrdrTimeInForce TIFType;
        public double LimitPrice;
        public double StopPrice;
    }

    /// PriceScale is the value of one price unit (0.01 for two decimals); a tick is MinMove units.
    [Serializable]
    public struct MTPA_MCSymbolInfo2
    {
        public string SymbolName;
        public string SymbolExchange;
        public MTPA_MCSymbolCategories SymbolCategory;
        public MTPA_MCSymbolCurrency SymbolCurrency;
        public double PriceScale;
        public double BigPointValue;
        public int MinMove;
    }
}
