// Stand-in for the host platform's data loader (PaperTrading.DataLoaderProxy): symbol settings and
// real-time quotes of its data feeds, read from the file PAPERTRADING_QUOTES.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ATPluginInterfaceInterop;
using PowerLanguage;

namespace PaperTrading.DataLoaderProxy
{
    public enum SubscribeStatusLineMode
    {
        RealtimeSL,
    }

    public enum RequestQuoteField
    {
        LastQuotes,
    }

    public enum DataLoadedEvent
    {
        DataComplete,
    }

    public class CSymbolSettings
    {
        public double PriceScale, BigPointValue;
        public int MinMove;
    }

    /// One quote; null is not quoted.
    public struct StatusLineData
    {
        public double? Ask, Bid, Last;
        public int? AskVolume, BidVolume, LastVolume;
    }

    public interface IDataLoaderResult
    {
        DataLoadedEvent Event { get; }
        StatusLineData? SLData { get; }
    }

    public class InstrumentDataRequest
    {
        internal readonly string m_symbol;
        internal readonly string m_exchange;

        public InstrumentDataRequest(string symbol, string subInstrument, string exchange, MTPA_MCSymbolCategories category,
                                     Resolution resolution, DateTime from, DateTime to)
        {
            m_symbol = symbol;
            m_exchange = exchange;
        }

        public string DataFeed { get; set; }
        public SubscribeStatusLineMode StatusLineMode { get; set; }
        public RequestQuoteField QuoteField { get; set; }

        public string RTSymbol
        {
            get { return DataFeed + ":" + m_symbol + ":" + m_exchange; }
        }
    }

    /// Reads the ';'-separated lines of PAPERTRADING_QUOTES ('#' starts a comment line):
    ///   symbol;FEED;NAME;EXCHANGE;PRICESCALE;BIGPOINTVALUE;MINMOVE
    ///   quote;FEED;NAME;EXCHANGE;BID;BIDVOL;ASK;ASKVOL;LAST;LASTVOL (an empty field is not quoted)
    public class CDataLoaderProxy : IDisposable
    {
        private volatile bool m_disposed;

        public string[] GetDataFeeds()
        {
            return ReadLines(QuotesFile).Where(l => l.StartsWith("symbol;")).Select(l => l.Split(';')[1]).Distinct().ToArray();
        }

        public CSymbolSettings GetSymbolSettings(string feed, string symbol, ESymbolCategory category, string exchange)
        {
            string line = ReadLines(QuotesFile).LastOrDefault(l => l.StartsWith("symbol;" + feed + ";" + symbol + ";" + exchange + ";"));
            if (line == null)
                return null;
            string[] f = line.Split(';');
            return new CSymbolSettings
            {
                PriceScale = Double.Parse(f[4], CultureInfo.InvariantCulture),
                BigPointValue = Double.Parse(f[5], CultureInfo.InvariantCulture),
                MinMove = Int32.Parse(f[6], CultureInfo.InvariantCulture)
            };
        }

        /// Delivers from a background thread, one poll interval after this returns (the caller
        /// attaches its handlers meanwhile), the latest quote of the request, then each one
        /// appended to the file later.
        public IDataLoaderResult BeginLoadData(InstrumentDataRequest request, Action<IDataLoaderResult> callback, object state)
        {
            return new Subscription(this, request.DataFeed + ";" + request.m_symbol + ";" + request.m_exchange, callback);
        }

        public void EndLoadData(IDataLoaderResult result)
        {
            ((Subscription)result).m_stopped = true;
        }

        public void Dispose()
        {
            m_disposed = true;
        }

        private static string QuotesFile
        {
            get { return Environment.GetEnvironmentVariable("PAPERTRADING_QUOTES"); }
        }

        /// The symbol and quote lines of the file; none where PAPERTRADING_QUOTES is not set.
        private static List<string> ReadLines(string path)
        {
            if (path == null)
                return new List<string>();
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
        }

        private static double? Field(string field)
        {
            return field.Length == 0 ? (double?)null : Double.Parse(field, CultureInfo.InvariantCulture);
        }

        /// One BeginLoadData of the key FEED;NAME;EXCHANGE; as a result it carries the quote being
        /// delivered.
        private class Subscription : IDataLoaderResult
        {
            private readonly CDataLoaderProxy m_owner;
            private readonly string m_key;
            private readonly Action<IDataLoaderResult> m_callback;
            /// The file the subscription was made on.
            private readonly string m_path = QuotesFile;
            public volatile bool m_stopped;

            public Subscription(CDataLoaderProxy owner, string key, Action<IDataLoaderResult> callback)
            {
                m_owner = owner;
                m_key = key;
                m_callback = callback;
                new Thread(Run) { IsBackground = true }.Start();
            }

            public DataLoadedEvent Event
            {
                get { return DataLoadedEvent.DataComplete; }
            }

            public StatusLineData? SLData { get; private set; }

            private void Run()
            {
                string quote = "quote;" + m_key + ";";
                int seen = -1;
                while (!m_stopped && !m_owner.m_disposed)
                {
                    // The poll interval; the first one also lets the subscriber attach its handlers.
                    Thread.Sleep(100);
                    List<string> lines = ReadLines(m_path);
                    // The first read delivers only the latest quote already in the file.
                    if (seen < 0)
                        seen = Math.Max(lines.FindLastIndex(l => l.StartsWith(quote)), 0);
                    bool known = lines.Any(l => l.StartsWith("symbol;" + m_key + ";"));
                    foreach (string[] f in lines.Skip(seen).Where(l => known && l.StartsWith(quote)).Select(l => l.Split(';')))
                    {
                        if (m_stopped || m_owner.m_disposed)
                            return;
                        SLData = new StatusLineData
                        {
                            Bid = Field(f[4]), BidVolume = (int?)Field(f[5]),
                            Ask = Field(f[6]), AskVolume = (int?)Field(f[7]),
                            Last = Field(f[8]), LastVolume = (int?)Field(f[9])
                        };
                        m_callback(this);
                    }
                    seen = lines.Count;
                }
            }
        }
    }
}
