using System;
using System.Globalization;
using ATPluginInterfaceInterop;

namespace PaperTrading.Plugin
{
    /// <summary>
    /// The string the host names a symbol by: NAME;EXCHANGE;CATEGORY;CURRENCY, then
    /// ;PRICESCALE;BIGPOINTVALUE;MINMOVE where the price settings are known, e.g.
    /// "USD/RUB;FOREX;Val;RUB" or "GOOG;NASDAQ;Stock;USD;0.01;1;1". Category and currency are
    /// the enum names without their MTPA_McSymbolCategory / MTPA_McSymbolCurrency prefix.
    /// </summary>
    public static class SymbolInfo
    {
        private const string c_category = "MTPA_McSymbolCategory";
        private const string c_currency = "MTPA_McSymbolCurrency";

        public static string asString(MTPA_MCSymbolInfo2 info)
        {
            string s = String.Join(";", info.SymbolName, info.SymbolExchange,
                shortName(info.SymbolCategory, c_category), shortName(info.SymbolCurrency, c_currency));
            if (info.PriceScale > 0)
                s += String.Format(CultureInfo.InvariantCulture, ";{0:R};{1:R};{2}", info.PriceScale, info.BigPointValue, info.MinMove);
            return s;
        }

        public static MTPA_MCSymbolInfo2 asStruct(string symbol)
        {
            string[] f = symbol.Split(';');
            var info = new MTPA_MCSymbolInfo2
            {
                SymbolName = f[0],
                SymbolExchange = f.Length > 1 ? f[1] : String.Empty,
                SymbolCategory = f.Length > 2 ? parse<MTPA_MCSymbolCategories>(f[2], c_category) : default(MTPA_MCSymbolCategories),
                SymbolCurrency = f.Length > 3 ? parse<MTPA_MCSymbolCurrency>(f[3], c_currency) : default(MTPA_MCSymbolCurrency)
            };
            if (f.Length > 6)
            {
                info.PriceScale = Double.Parse(f[4], CultureInfo.InvariantCulture);
                info.BigPointValue = Double.Parse(f[5], CultureInfo.InvariantCulture);
                info.MinMove = Int32.Parse(f[6], CultureInfo.InvariantCulture);
            }
            return info;
        }

        /// <summary>
        /// The enum's own name for the value under the given prefix; empty where it has none.
        /// </summary>
        private static string shortName<T>(T value, string prefix)
        {
            foreach (string name in Enum.GetNames(typeof(T)))
                if (name.StartsWith(prefix) && Enum.Parse(typeof(T), name).Equals(value))
                    return name.Substring(prefix.Length);
            return String.Empty;
        }

        private static T parse<T>(string text, string prefix)
        {
            return String.IsNullOrEmpty(text) ? default(T) : (T)Enum.Parse(typeof(T), prefix + text);
        }
    }
}
