/*
 * Holds the settings a host's pages edit: accounts with their balances, the range of the emulated
 * delay, and margin rates. Each is turned into XML text and back with XmlSerializer, which is the
 * form that IBroker's AccountInfo, ExecutionSettings and MarginSettings properties carry.
 * MarginFor picks the rate that applies to a symbol by its category.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    /// <summary>
    /// An account as the host's settings page edits it.
    /// </summary>
    [Serializable]
    public class AccountInfo
    {
        public string Name { get; set; }
        public string Currency { get; set; }
        public double Balance { get; set; }
    }

    /// <summary>
    /// Bounds of the emulated communication delay, in milliseconds.
    /// </summary>
    [Serializable]
    public class ExecutionSettings
    {
        public int MinCommunicationDelay { get; set; }
        public int MaxCommunicationDelay { get; set; }
    }

    /// <summary>
    /// Margin rates as decimal fractions of a position's value; zero means fully paid.
    /// </summary>
    [Serializable]
    public class MarginSettings
    {
        public decimal ForexMargin { get; set; }
        public decimal FuturesMargin { get; set; }
        public decimal StockMargin { get; set; }

        /// <summary>
        /// Forex symbols get ForexMargin, futures and index futures get FuturesMargin, and every
        /// other category falls back to StockMargin. The decimal is converted to double for price
        /// arithmetic.
        /// </summary>
        public double MarginFor(MTPA_MCSymbolInfo2 info)
        {
            switch (info.SymbolCategory)
            {
                case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryVal:
                    return (double)ForexMargin;
                case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryFuture:
                case MTPA_MCSymbolCategories.MTPA_McSymbolCategoryIdxFut:
                    return (double)FuturesMargin;
                default:
                    return (double)StockMargin;
            }
        }
    }

    #region serializers: the XML text the host's settings pages exchange with the broker

    internal static class XmlText
    {
        /// <summary>
        /// A new XmlSerializer is built for each call. The type T fixes the root element, so text
        /// written for AccountInfo[] must be read back as AccountInfo[].
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Text that is not valid for T makes XmlSerializer throw InvalidOperationException. The
        /// example does not count that among malformed input and prints it as an error.
        /// </summary>
        public static T Deserialize<T>(string text)
        {
            using (var reader = new StringReader(text))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public static class AccountsInfoSerializer
    {
        public static string Serialize(AccountInfo[] accounts) { return XmlText.Serialize(accounts); }
        public static AccountInfo[] Deserialize(string text) { return XmlText.Deserialize<AccountInfo[]>(text); }
    }

    public static class ExecutionSettingsSerializer
    {
        public static string Serialize(ExecutionSettings settings) { return XmlText.Serialize(settings); }
        public static ExecutionSettings Deserialize(string text) { return XmlText.Deserialize<ExecutionSettings>(text); }
    }

    public static class MarginSettingsSerializer
    {
        public static string Serialize(MarginSettings settings) { return XmlText.Serialize(settings); }
        public static MarginSettings Deserialize(string text) { return XmlText.Deserialize<MarginSettings>(text); }
    }

    #endregion
}
