// Stand-in for the host platform's data loader: symbol settings and real-time quotes of its data
// feeds, read from a text file (PAPERTRADING_QUOTES) that quote lines may be appended to while it
// runs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ATPluginInterfaceInterop;
using PowerLanguage;

namespace PaperTrading.DataLoaderProxy
{
    public enum SubscribeStatusLineMode
    {
        RealtimeSL = 1,
    }

    public enum RequestQuoteField
    {
        LastQuotes = 1,
    }

    public enum DataLoadedEvent
    {
        DataComplete = 1,
    }

    /// <summary>
    /// A symbol's settings on a data feed; PriceScale is the price step of one decimal unit (0.01
    /// for two decimals).
    /// </summary>
    public sealed class CSymbolSettings
    {
        public double PriceScale { get; set; }
        public double BigPointValue { get; set; }
        public int MinMove { get; set; }
    }

    /// <summary>
    /// One quote: bid, ask and last trade, each with its volume; null is not quoted.
    /// </summary>
    public struct StatusLineData
    {
        public double? Bid { get; set; }
        public int? BidVolume { get; set; }
        public double? Ask { get; set; }
        public int? AskVolume { get; set; }
        public double? Last { get; set; }
        public int? LastVolume { get; set; }
    }

    public interface IDataLoaderResult
    {
        DataLoadedEvent Event { get; }
        StatusLineData? SLData { get; }
    }

    /// <summary>
    /// What to load: a symbol on an exchange, from the data feed DataFeed.
    /// </summary>
    public sealed class InstrumentDataRequest
    {
        private readonly string m_symbol;
        private readonly string m_sub_instrument;
        private readonly string m_exchange;

        public InstrumentDataRequest(string symbol, string subInstrument, string exchange, MTPA_MCSymbolCategories category,
                                     Resolution resolution, DateTime from, DateTime to)
        {
            m_symbol = symbol ?? String.Empty;
            m_sub_instrument = subInstrument ?? String.Empty;
            m_exchange = exchange ?? String.Empty;
        }

        public string DataFeed { get; set; }
        public SubscribeStatusLineMode StatusLineMode { get; set; }
        public RequestQuoteField QuoteField { get; set; }

        /// <summary>
        /// The real-time symbol the request subscribes to: FEED:SYMBOL:EXCHANGE.
        /// </summary>
        public string RTSymbol
        {
            get
            {
                string symbol = m_sub_instrument.Length == 0 ? m_symbol : m_symbol + " " + m_sub_instrument;
                return String.Format("{0}:{1}:{2}", DataFeed, symbol, m_exchange);
            }
        }

        internal string Symbol { get { return m_symbol; } }
        internal string Exchange { get { return m_exchange; } }
    }

    /// <summary>
    /// Reads the file named by PAPERTRADING_QUOTES, ';'-separated, '#' starting a comment line:
    /// <code>
    /// symbol;FEED;NAME;EXCHANGE;PRICESCALE;BIGPOINTVALUE;MINMOVE
    /// quote;FEED;NAME;EXCHANGE;BID;BIDVOL;ASK;ASKVOL;LAST;LASTVOL
    /// </code>
    /// An empty quote field is not quoted. Feeds, names and exchanges match ignoring case.
    /// </summary>
    public sealed class CDataLoaderProxy : IDisposable
    {
        private const string QuotesVariable = "PAPERTRADING_QUOTES";
        private const int PollInterval = 100;

        private readonly object m_sync = new object();
        private readonly List<Subscription> m_subscriptions = new List<Subscription>();
        private bool m_disposed;

        /// <summary>
        /// The feeds that have at least one symbol line, each once, in file order.
        /// </summary>
        public string[] GetDataFeeds()
        {
            var feeds = new List<string>();
            foreach (var record in ReadRecords(ReadAllText(QuotesFile)))
            {
                var symbol = record as SymbolRecord;
                if (symbol != null && !feeds.Exists(f => SameName(f, symbol.Key.Feed)))
                    feeds.Add(symbol.Key.Feed);
            }
            return feeds.ToArray();
        }

        /// <summary>
        /// The settings of the last symbol line for the feed, symbol and exchange; null when there
        /// is none. The category is not part of the match.
        /// </summary>
        public CSymbolSettings GetSymbolSettings(string feed, string symbol, ESymbolCategory category, string exchange)
        {
            var key = new QuoteKey(feed, symbol, exchange);
            CSymbolSettings settings = null;
            foreach (var record in ReadRecords(ReadAllText(QuotesFile)))
            {
                var line = record as SymbolRecord;
                if (line != null && line.Key.Matches(key))
                    settings = line.Settings;
            }
            return settings;
        }

        /// <summary>
        /// Subscribes to the request's quotes. From a background thread, one poll interval after
        /// this returns, the callback gets the latest quote line already in the file, then each
        /// matching quote line appended later (the file is polled every 100 ms). A symbol with no
        /// symbol line on the feed gets nothing.
        /// </summary>
        public IDataLoaderResult BeginLoadData(InstrumentDataRequest request, Action<IDataLoaderResult> callback, object state)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (callback == null)
                throw new ArgumentNullException("callback");
            var subscription = new Subscription(new QuoteKey(request.DataFeed, request.Symbol, request.Exchange), QuotesFile, callback);
            lock (m_sync)
            {
                if (m_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                m_subscriptions.Add(subscription);
            }
            subscription.Start();
            return subscription;
        }

        /// <summary>
        /// Ends the subscription BeginLoadData returned; no quote is delivered for it after this
        /// returns, except one already being delivered.
        /// </summary>
        public void EndLoadData(IDataLoaderResult result)
        {
            var subscription = result as Subscription;
            if (subscription == null)
                return;
            lock (m_sync)
                m_subscriptions.Remove(subscription);
            subscription.Stop();
        }

        public void Dispose()
        {
            List<Subscription> subscriptions;
            lock (m_sync)
            {
                m_disposed = true;
                subscriptions = new List<Subscription>(m_subscriptions);
                m_subscriptions.Clear();
            }
            foreach (var subscription in subscriptions)
                subscription.Stop();
        }

        private static string QuotesFile
        {
            get { return Environment.GetEnvironmentVariable(QuotesVariable); }
        }

        private static bool SameName(string a, string b)
        {
            return String.Equals(a ?? String.Empty, b ?? String.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadAllText(string fileName)
        {
            if (String.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return String.Empty;
            try
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (IOException ex)
            {
                Trace.TraceWarning("Quotes file {0} cannot be read: {1}", fileName, ex.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Parses the symbol and quote lines of a text; comment, blank and unreadable lines are
        /// skipped, the last with a trace.
        /// </summary>
        private static IEnumerable<object> ReadRecords(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                string[] fields = line.Split(';');
                for (int i = 0; i < fields.Length; ++i)
                    fields[i] = fields[i].Trim();
                object record = null;
                if (fields[0] == "symbol")
                    record = SymbolRecord.Parse(fields);
                else if (fields[0] == "quote")
                    record = QuoteRecord.Parse(fields);
                if (record == null)
                    Trace.TraceWarning("Quotes file: line not understood: {0}", line);
                else
                    yield return record;
            }
        }

        private static bool TryParseDouble(string field, out double? value)
        {
            value = null;
            if (field.Length == 0)
                return true;
            double parsed;
            if (!Double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return false;
            value = parsed;
            return true;
        }

        private static bool TryParseInt(string field, out int? value)
        {
            value = null;
            if (field.Length == 0)
                return true;
            int parsed;
            if (!Int32.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return false;
            value = parsed;
            return true;
        }

        private sealed class QuoteKey
        {
            public readonly string Feed;
            public readonly string Symbol;
            public readonly string Exchange;

            public QuoteKey(string feed, string symbol, string exchange)
            {
                Feed = feed ?? String.Empty;
                Symbol = symbol ?? String.Empty;
                Exchange = exchange ?? String.Empty;
            }

            public bool Matches(QuoteKey other)
            {
                return SameName(Feed, other.Feed) && SameName(Symbol, other.Symbol) && SameName(Exchange, other.Exchange);
            }
        }

        private sealed class SymbolRecord
        {
            public QuoteKey Key;
            public CSymbolSettings Settings;

            /// <summary>
            /// symbol;FEED;NAME;EXCHANGE;PRICESCALE;BIGPOINTVALUE;MINMOVE
            /// </summary>
            public static SymbolRecord Parse(string[] fields)
            {
                double scale, big_point_value;
                int min_move;
                if (fields.Length != 7 || fields[1].Length == 0 || fields[2].Length == 0
                    || !Double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
                    || !Double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out big_point_value)
                    || !Int32.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out min_move))
                    return null;
                return new SymbolRecord
                {
                    Key = new QuoteKey(fields[1], fields[2], fields[3]),
                    Settings = new CSymbolSettings { PriceScale = scale, BigPointValue = big_point_value, MinMove = min_move },
                };
            }
        }

        private sealed class QuoteRecord
        {
            public QuoteKey Key;
            public StatusLineData Data;

            /// <summary>
            /// quote;FEED;NAME;EXCHANGE;BID;BIDVOL;ASK;ASKVOL;LAST;LASTVOL (trailing empty fields
            /// may be left out).
            /// </summary>
            public static QuoteRecord Parse(string[] fields)
            {
                if (fields.Length < 4 || fields.Length > 10 || fields[1].Length == 0 || fields[2].Length == 0)
                    return null;
                var all = new string[10];
                for (int i = 0; i < all.Length; ++i)
                    all[i] = i < fields.Length ? fields[i] : String.Empty;
                double? bid, ask, last;
                int? bid_volume, ask_volume, last_volume;
                if (!TryParseDouble(all[4], out bid) || !TryParseInt(all[5], out bid_volume)
                    || !TryParseDouble(all[6], out ask) || !TryParseInt(all[7], out ask_volume)
                    || !TryParseDouble(all[8], out last) || !TryParseInt(all[9], out last_volume))
                    return null;
                return new QuoteRecord
                {
                    Key = new QuoteKey(all[1], all[2], all[3]),
                    Data = new StatusLineData
                    {
                        Bid = bid, BidVolume = bid_volume,
                        Ask = ask, AskVolume = ask_volume,
                        Last = last, LastVolume = last_volume,
                    },
                };
            }
        }

        private sealed class LoadResult : IDataLoaderResult
        {
            private readonly StatusLineData? m_data;

            public LoadResult(StatusLineData? data)
            {
                m_data = data;
            }

            public DataLoadedEvent Event { get { return DataLoadedEvent.DataComplete; } }
            public StatusLineData? SLData { get { return m_data; } }
        }

        /// <summary>
        /// One BeginLoadData: a background thread that polls the quotes file and delivers the
        /// quotes of its key. As a result it shows the latest quote delivered (none yet: null).
        /// </summary>
        private sealed class Subscription : IDataLoaderResult
        {
            private readonly QuoteKey m_key;
            private readonly string m_file;
            private readonly Action<IDataLoaderResult> m_callback;
            private readonly object m_sync = new object();
            private bool m_stopped;
            private StatusLineData? m_latest;
            // Bytes of the file read so far, and the length of an unfinished last line seen at
            // the previous poll.
            private long m_offset;
            private int m_tail;
            private bool m_known;

            public Subscription(QuoteKey key, string file, Action<IDataLoaderResult> callback)
            {
                m_key = key;
                m_file = file;
                m_callback = callback;
            }

            public DataLoadedEvent Event { get { return DataLoadedEvent.DataComplete; } }

            public StatusLineData? SLData
            {
                get
                {
                    lock (m_sync)
                        return m_latest;
                }
            }

            public void Start()
            {
                new Thread(Run) { IsBackground = true, Name = "DataLoader " + m_key.Feed + ":" + m_key.Symbol }.Start();
            }

            public void Stop()
            {
                lock (m_sync)
                {
                    m_stopped = true;
                    Monitor.PulseAll(m_sync);
                }
            }

            private bool Stopped
            {
                get
                {
                    lock (m_sync)
                        return m_stopped;
                }
            }

            /// <summary>
            /// Waits one poll interval or until Stop; returns whether it was stopped.
            /// </summary>
            private bool WaitForStop()
            {
                lock (m_sync)
                {
                    if (!m_stopped)
                        Monitor.Wait(m_sync, PollInterval);
                    return m_stopped;
                }
            }

            private void Run()
            {
                try
                {
                    // Like a request to a server, the answer comes a moment later: one poll
                    // interval, so the subscriber has set up its handlers. Then what is in the
                    // file: only its latest quote is delivered.
                    if (WaitForStop())
                        return;
                    List<QuoteRecord> existing = ReadNewQuotes(true);
                    if (existing.Count > 0)
                        Deliver(existing[existing.Count - 1]);
                    while (!WaitForStop())
                    {
                        foreach (var quote in ReadNewQuotes(false))
                            Deliver(quote);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Data loader subscription {0}:{1}:{2} ended: {3}", m_key.Feed, m_key.Symbol, m_key.Exchange, ex);
                }
            }

            private void Deliver(QuoteRecord quote)
            {
                lock (m_sync)
                {
                    if (m_stopped)
                        return;
                    m_latest = quote.Data;
                }
                try
                {
                    m_callback(new LoadResult(quote.Data));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Data loader callback failed: " + ex);
                }
            }

            /// <summary>
            /// The quotes of this key among the lines added to the file since the last read, once
            /// the key has a symbol line. The first read takes the whole file; later reads take
            /// whole lines, and an unfinished last line only when it has not grown since the
            /// previous poll. A file that got shorter is read again from its start.
            /// </summary>
            private List<QuoteRecord> ReadNewQuotes(bool first)
            {
                var quotes = new List<QuoteRecord>();
                if (String.IsNullOrEmpty(m_file) || !File.Exists(m_file))
                    return quotes;
                byte[] bytes;
                try
                {
                    using (var stream = new FileStream(m_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (stream.Length < m_offset)
                        {
                            m_offset = 0;
                            m_tail = 0;
                            m_known = false;
                        }
                        stream.Seek(m_offset, SeekOrigin.Begin);
                        bytes = new byte[stream.Length - m_offset];
                        int read = 0;
                        while (read < bytes.Length)
                        {
                            int n = stream.Read(bytes, read, bytes.Length - read);
                            if (n == 0)
                                break;
                            read += n;
                        }
                        if (read < bytes.Length)
                            Array.Resize(ref bytes, read);
                    }
                }
                catch (IOException ex)
                {
                    Trace.TraceWarning("Quotes file {0} cannot be read: {1}", m_file, ex.Message);
                    return quotes;
                }
                int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                int tail = bytes.Length - end;
                if (first || (tail > 0 && tail == m_tail))
                    end = bytes.Length;
                m_tail = bytes.Length - end;
                if (end == 0)
                    return quotes;
                m_offset += end;
                var records = new List<object>(ReadRecords(Encoding.UTF8.GetString(bytes, 0, end)));
                foreach (var record in records)
                {
                    var symbol = record as SymbolRecord;
                    if (symbol != null && symbol.Key.Matches(m_key))
                        m_known = true;
                }
                if (!m_known)
                    return quotes;
                foreach (var record in records)
                {
                    var quote = record as QuoteRecord;
                    if (quote != null && quote.Key.Matches(m_key))
                        quotes.Add(quote);
                }
                return quotes;
            }
        }
    }
}
