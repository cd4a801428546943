// The example host: does the host platform's part and no more. It creates the broker for the
// data feed named by its argument, prints each broker event on a line of its own as it comes,
// and reads commands from standard input, one a line, each a call of the host's on the broker.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ATPluginInterfaceInterop;
using PaperTrading.Engine;
using PaperTrading.Plugin;

namespace PaperTrading.Example
{
    /// <summary>
    /// Serves as the IDataFeedProvider handed to Factory.Create, so the broker reads the feed name
    /// from the DataFeed property below. Main builds one instance and then feeds it commands
    /// through Run until input ends or a quit line comes.
    /// </summary>
    internal sealed class Program : IDataFeedProvider
    {
        /// <summary>
        /// Printed together with the offending line whenever Run cannot match a command at all.
        /// </summary>
        private const string c_usage = "commands: feeds | connect PROFILE [native] | subscribe SYMBOL | unsubscribe SYMBOL | unsubscribeall"
            + " | buy|sell QTY SYMBOL market|limit PRICE|stop PRICE|stoplimit STOP LIMIT [ACCOUNT] | modify ID qty|limit|stop VALUE | cancel ID"
            + " | accounts [NAME:CURRENCY:BALANCE ...] | execution [MIN MAX] | margin [FOREX FUTURES STOCK] | positions"
            + " | stopout ACCOUNT | clear ACCOUNT | flush | disconnect | sleep MS | quit";
        /// <summary>
        /// Each verb is padded with a space on both sides so that Contains(" " + verb + " ")
        /// matches whole words only: " buy " is found, while " bu " is not. A line whose first word
        /// is found here but whose shape is wrong is reported as malformed rather than unknown. The
        /// verb quit is left out because Main handles it before Run is ever called.
        /// </summary>
        private const string c_verbs = " feeds connect subscribe unsubscribe unsubscribeall buy sell modify cancel accounts execution margin positions stopout clear flush disconnect sleep ";
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so "1.5" reads and writes the
        /// same way whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo s_inv = CultureInfo.InvariantCulture;
        // Events come on the broker's own threads: one line at a time.
        private static readonly object s_lock = new object();
        /// <summary>
        /// Started when the type initialises. Every printed line is stamped with the seconds
        /// elapsed since then.
        /// </summary>
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        private readonly string m_feed;
        private readonly IBroker m_broker;

        public string DataFeed { get { return m_feed; } }

        private Program(string feed)
        {
            m_feed = feed;
            // The handlers below are attached before Main reads its first command, so every event
            // caused by a command reaches the console.
            m_broker = Factory.Create(this);
            // Newlines in the error text are replaced with spaces so that each event stays on a
            // single output line.
            m_broker.Orders.OnOrderState += o => Print("order {0} {1} {2} {3} {4} {5} qty {6} filled {7} avg {8}{9}", o.OrderID, o.AccountName,
                o.Symbol.Info.SymbolName, o.IsBuy ? "buy" : "sell", Kind(o.Info), Status(o.Status), o.Info.Quantity,
                o.FilledContracts, N(o.AvgFillPrice), String.IsNullOrEmpty(o.ErrMsg) ? "" : " error: " + o.ErrMsg.Replace("\n", " "));
            m_broker.Orders.OnMessage += (trader, msg, code) => Print("message {0} {1}: {2}", trader, code, msg.Replace("\n", " "));
            m_broker.Positions.Changed += items => Array.ForEach(items, p => Print("position {0}", Line(p)));
            // The currency enum's member name is printed with the "MTPA_McSymbolCurrency" prefix
            // removed.
            m_broker.Positions.OnTrade += (profit, currency, account) => Print("trade {0} profit {1} {2}", account, N(profit),
                currency.ToString().Replace("MTPA_McSymbolCurrency", ""));
            m_broker.Accounts.Changed += items => Array.ForEach(items, a => Print("account {0} {1} balance {2} equity {3} open {4} free margin {5}",
                a.Name, a.Currency, N(a.Balance), N(a.Equity), N(a.OpenPL), N(a.FreeMargin)));
            m_broker.SymbolDataProvider.OnBid += (s, price, volume) => Print("bid {0} {1} x {2}", s, N(price), volume);
            m_broker.SymbolDataProvider.OnAsk += (s, price, volume) => Print("ask {0} {1} x {2}", s, N(price), volume);
            m_broker.SymbolDataProvider.OnTrade += (s, price, volume) => Print("trade {0} {1} x {2}", s, N(price), volume);
        }

        private static int Main(string[] args)
        {
            // Exactly one argument, the feed name, is required. Any other count prints the usage
            // and exits with code 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe DATAFEED (e.g. LMAX)");
                return 2;
            }
            var host = new Program(args[0]);
            Print("broker created for data feed {0}", args[0]);
            string line;
            // ReadLine returns null at the end of input, so a piped script that has no quit line
            // still ends the loop and disposes the broker.
            while ((line = Console.ReadLine()) != null)
            {
                // With redirected input the command is echoed into the log, so the events that
                // follow can be read against the command that caused them.
                if (Console.IsInputRedirected)
                    Print("> {0}", line);
                // Splitting on spaces and tabs with empty entries removed means blank lines
                // produce no words. Those lines, and lines starting with #, are skipped.
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#"))
                    continue;
                if (w[0] == "quit")
                    break;
                try
                {
                    // Run also receives the trimmed original line, which it uses in messages.
                    host.Run(w, line.Trim());
                }
                catch (Exception ex)
                {
                    // Parse failures, and words missing from a short command (w[4] on "buy 1 X
                    // limit"), are reported as malformed. Any other exception, such as one thrown
                    // by the broker, is printed with its type name. Either way the loop carries on
                    // with the next line.
                    bool malformed = ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException;
                    Print(malformed ? "malformed command: {0}" : "error: {0}: {1}", line.Trim(), ex.GetType().Name + ": " + ex.Message);
                }
            }
            ((IDisposable)host.m_broker).Dispose();
            // The broker is disposed after both quit and end of input.
            Print("broker disposed");
            return 0;
        }

        /// <summary>
        /// Dispatches on the verb together with the word count: "cancel 7" becomes the key
        /// "cancel/2". Commands whose length varies (accounts with entries, buy, sell, stopout,
        /// clear) and any shape not listed fall through to default. Only the connect cases break
        /// out of the switch and so reach the RequestUpdates call at the end. Every other case
        /// returns first.
        /// </summary>
        private void Run(string[] w, string line)
        {
            // What follows the first n words: an account name may hold spaces ("SIM 001").
            Func<int, string> rest = n => String.Join(" ", w.Skip(n));
            switch (w[0] + "/" + w.Length)
            {
                case "feeds/1":
                    // A separate data source is created only to list the feeds and is disposed
                    // straight afterwards.
                    using (IDataSource source = Factory.Create())
                        Print("feeds: {0}", String.Join(", ", source.DataFeedsList));
                    return;
                case "connect/2": m_broker.Connect(w[1]); break;
                // A third word other than "native" goes to default, which reports the line as
                // malformed because connect is listed in c_verbs.
                case "connect/3": if (w[2] != "native") goto default; m_broker.Connect(w[1], true, true); break;
                case "subscribe/2": m_broker.SymbolDataProvider.Subscribe(w[1]); return;
                case "unsubscribe/2": m_broker.SymbolDataProvider.Unsubscribe(w[1]); return;
                case "unsubscribeall/1": m_broker.SymbolDataProvider.UnsubscribeAll(); return;
                case "cancel/2": m_broker.CancelOrder(Int32.Parse(w[1])); return;
                case "modify/4": Modify(Int32.Parse(w[1]), w[2], w[3]); return;
                // The new delay range is stored as XML, then the execution/1 case reads it back
                // from the broker and prints the values it now holds.
                case "execution/3":
                    m_broker.ExecutionSettings = ExecutionSettingsSerializer.Serialize(new ExecutionSettings
                        { MinCommunicationDelay = Int32.Parse(w[1]), MaxCommunicationDelay = Int32.Parse(w[2]) });
                    goto case "execution/1";
                case "execution/1":
                    ExecutionSettings e = ExecutionSettingsSerializer.Deserialize(m_broker.ExecutionSettings);
                    Print("execution: delay {0} to {1} ms", e.MinCommunicationDelay, e.MaxCommunicationDelay);
                    return;
                // The three rates are parsed as decimals with the invariant culture, in the order
                // forex, futures, stock.
                case "margin/4":
                    m_broker.MarginSettings = MarginSettingsSerializer.Serialize(new MarginSettings
                        { ForexMargin = Decimal.Parse(w[1], s_inv), FuturesMargin = Decimal.Parse(w[2], s_inv), StockMargin = Decimal.Parse(w[3], s_inv) });
                    goto case "margin/1";
                case "margin/1":
                    MarginSettings m = MarginSettingsSerializer.Deserialize(m_broker.MarginSettings);
                    Print("margin: forex {0} futures {1} stock {2}", m.ForexMargin, m.FuturesMargin, m.StockMargin);
                    return;
                // Prints each account in the same NAME:CURRENCY:BALANCE form that the accounts
                // command accepts, so the output can be pasted back in as a command.
                case "accounts/1":
                    Print("accounts: {0}", String.Join(" ", AccountsInfoSerializer.Deserialize(m_broker.AccountInfo)
                        .Select(a => a.Name + ":" + a.Currency + ":" + N(a.Balance))));
                    return;
                case "positions/1":
                    Position[] positions = m_broker.Positions.Items;
                    Print("positions: {0}", positions.Length == 0 ? "none" : String.Join("; ", positions.Select(Line)));
                    return;
                case "flush/1": m_broker.Flush(); Print("flushed"); return;
                case "disconnect/1": m_broker.Disconnect(); Print("disconnected"); return;
                // Blocks only the reading thread. Events from the broker go on printing during the
                // sleep, which lets a script wait for delayed fills.
                case "sleep/2": Thread.Sleep(Int32.Parse(w[1])); return;
                default:
                    if (w[0] == "accounts")
                    {
                        // NAME:CURRENCY:BALANCE entries, the name possibly with spaces.
                        MatchCollection found = Regex.Matches(rest(1), @"\G\s*(.+?):([A-Za-z]{3}):(-?[0-9.]+)(?=\s|$)");
                        // \G anchors each match where the previous one ended. The name is matched
                        // lazily up to the first colon that is followed by three letters, a colon
                        // and a number. The summed match lengths equal the input length only when
                        // the matches cover it without gaps. For "SIM 001:usd:1000 B:EUR:50" the
                        // two matches are 16 and 9 characters long, totalling 25, the whole
                        // string. Anything left uncovered throws FormatException, which Main
                        // reports as malformed.
                        if (found.Count == 0 || found.Cast<Match>().Sum(x => x.Length) != rest(1).Length)
                            throw new FormatException();
                        // Replaces the broker's whole account list, with each currency
                        // upper-cased, so "usd" is stored as USD.
                        m_broker.AccountInfo = AccountsInfoSerializer.Serialize(found.Cast<Match>().Select(x => new AccountInfo
                            { Name = x.Groups[1].Value, Currency = x.Groups[2].Value.ToUpperInvariant(), Balance = Double.Parse(x.Groups[3].Value, s_inv) }).ToArray());
                        // A one-word array reaches the accounts/1 case, which prints the list as
                        // now stored.
                        Run(new[] { "accounts" }, "accounts");
                    }
                    else if ((w[0] == "buy" || w[0] == "sell") && w.Length >= 4)
                        Place(w, rest);
                    else if (w[0] == "stopout" && w.Length > 1)
                        m_broker.StopOut(m_broker.Accounts.AccountPerformance(rest(1)));
                    else if (w[0] == "clear" && w.Length > 1)
                        m_broker.Clear(rest(1));
                    else
                        Print(c_verbs.Contains(" " + w[0] + " ") ? "malformed command: {0}" : "unknown command: {0}; {1}", line, c_usage);
                    // Returning here skips the refresh request below, which is meant only for
                    // connect.
                    return;
            }
            // A connect: ask for a full refresh so that the account snapshots print.
            m_broker.Accounts.RequestUpdates();
        }

        /// <summary>
        /// The words are: side, quantity, symbol, kind, the kind's prices, then an optional account
        /// that may contain spaces. account_at is the index where the account words begin: 4 for
        /// market, 5 for limit and stop, 6 for stoplimit. For example, "sell 5 ES stoplimit 4000
        /// 3990 SIM 001" gives a stop of 4000, a limit of 3990 and the account "SIM 001". Type
        /// stays MTPAOT_Market for every kind, while Category carries the kind. A missing price
        /// throws IndexOutOfRangeException.
        /// </summary>
        private void Place(string[] w, Func<int, string> rest)
        {
            var order = new MTPA_SOrder3
            {
                Action = w[0] == "buy" ? MTPA_OrdrActn.MTPA_OrdrActnBuy : MTPA_OrdrActn.MTPA_OrdrActnSell,
                Type = MTPA_OrdrType.MTPAOT_Market,
                Quantity = Int32.Parse(w[1])
            };
            int account_at = 5;
            switch (w[3])
            {
                case "market": order.Category = MTPA_OrdrCtgry.MTPA_MarketOrdr; account_at = 4; break;
                case "limit": order.Category = MTPA_OrdrCtgry.MTPA_LimitOrdr; order.LimitPrice = Double.Parse(w[4], s_inv); break;
                case "stop": order.Category = MTPA_OrdrCtgry.MTPA_StopOrdr; order.StopPrice = Double.Parse(w[4], s_inv); break;
                case "stoplimit":
                    order.Category = MTPA_OrdrCtgry.MTPA_StopLimitOrdr;
                    order.StopPrice = Double.Parse(w[4], s_inv);
                    order.LimitPrice = Double.Parse(w[5], s_inv);
                    account_at = 6;
                    break;
                default: throw new FormatException();
            }
            // No account: the broker takes its first one.
            int id = m_broker.PlaceOrder(new Instrument(SymbolInfo.asStruct(w[2])), rest(account_at), order);
            // Prints the id that PlaceOrder returned, which is the number that cancel and modify
            // take.
            Print("order {0} placed", id);
        }

        /// <summary>
        /// Looks the id up among the broker's current Orders.Items. An id that is not listed is
        /// reported without calling the broker. An unknown field name throws FormatException.
        /// </summary>
        private void Modify(int id, string field, string value)
        {
            // The host sends the whole order with the one field changed and flagged.
            Order order = m_broker.Orders.Items.FirstOrDefault(o => o.OrderID == id);
            if (order == null)
            {
                Print("no working order {0}", id);
                return;
            }
            MTPA_SOrder3 info = order.Info;
            MTPA_ModifiableOrderFields flag;
            switch (field)
            {
                case "qty": info.Quantity = Int32.Parse(value); flag = MTPA_ModifiableOrderFields.MTPA_OrdrMF_Quantity; break;
                case "limit": info.LimitPrice = Double.Parse(value, s_inv); flag = MTPA_ModifiableOrderFields.MTPA_OrdrMF_LimitPrice; break;
                case "stop": info.StopPrice = Double.Parse(value, s_inv); flag = MTPA_ModifiableOrderFields.MTPA_OrdrMF_StopPrice; break;
                default: throw new FormatException();
            }
            // The flag tells the broker which single field of info carries the new value.
            m_broker.ModifyOrder(id, info, flag);
        }

        /// <summary>
        /// Used both for Positions.Changed events and for the positions command, so the two print
        /// identically.
        /// </summary>
        private static string Line(Position p)
        {
            return String.Format("{0} {1} MP {2} avg {3} open P/L {4} realised P/L {5}", p.AccountName, p.Symbol.Info.SymbolName,
                p.MP, N(p.AvgPrice), N(p.OpenPL), N(p.RealizedPL));
        }

        /// <summary>
        /// Any category that is not market, limit or stop is printed as a stoplimit with both of
        /// its prices.
        /// </summary>
        private static string Kind(MTPA_SOrder3 info)
        {
            return info.Category == MTPA_OrdrCtgry.MTPA_MarketOrdr ? "market"
                : info.Category == MTPA_OrdrCtgry.MTPA_LimitOrdr ? "limit " + N(info.LimitPrice)
                : info.Category == MTPA_OrdrCtgry.MTPA_StopOrdr ? "stop " + N(info.StopPrice)
                : "stoplimit " + N(info.StopPrice) + " " + N(info.LimitPrice);
        }

        private static string Status(MTPA_OrdrsStatus status)
        {
            // Indexes the array by the status's integer value. A value of 5 or more throws
            // IndexOutOfRangeException.
            return new[] { "working", "filled", "part-filled", "cancelled", "rejected" }[(int)status];
        }

        private static string N(double value)
        {
            // Prints at most four decimals and drops trailing zeros: 2.0 becomes "2" and 1.23456
            // becomes "1.2346".
            return value.ToString("0.####", s_inv);
        }

        /// <summary>
        /// Events arrive on the broker's threads while the main thread prints too. The lock keeps
        /// every line whole, stamped like "  1.250 bid ...".
        /// </summary>
        private static void Print(string format, params object[] args)
        {
            lock (s_lock)
                Console.WriteLine("{0,7:0.000} {1}", s_clock.Elapsed.TotalSeconds, String.Format(s_inv, format, args));
        }
    }
}
