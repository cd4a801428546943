// Stand-in for the host platform's currency-conversion server: converts amounts between
// currencies at rates read from a text file (PAPERTRADING_RATES, one pair a line: EUR USD 1.08).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ATPluginInterfaceInterop;

namespace CurrencyConverterProxy
{
    /// <summary>
    /// A missing pair, or a call between Dispose and Restart, throws InvalidOperationException, as
    /// an unreachable server does. Same currency, or None on either side, always gives the amount
    /// back unchanged.
    /// </summary>
    public sealed class CurrConverterProxy : IDisposable
    {
        private const string RatesVariable = "PAPERTRADING_RATES";
        private const string CurrencyPrefix = "MTPA_McSymbolCurrency";

        private readonly object m_sync = new object();
        private Dictionary<KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double> m_rates;
        private bool m_connected;

        public CurrConverterProxy()
        {
            Restart();
        }

        /// <summary>
        /// amount in <paramref name="from"/> expressed in <paramref name="to"/>.
        /// </summary>
        public double convert(MTPA_MCSymbolCurrency from, MTPA_MCSymbolCurrency to, double amount)
        {
            if (from == to || from == MTPA_MCSymbolCurrency.None || to == MTPA_MCSymbolCurrency.None)
                return amount;
            lock (m_sync)
            {
                if (!m_connected)
                    throw new InvalidOperationException("The currency conversion server is not connected.");
                double rate;
                if (!m_rates.TryGetValue(new KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>(from, to), out rate))
                    throw new InvalidOperationException(String.Format("The currency conversion server has no rate from {0} to {1}.", CodeOf(from), CodeOf(to)));
                return amount * rate;
            }
        }

        /// <summary>
        /// Connects again and reads the rates file anew.
        /// </summary>
        public void Restart()
        {
            var rates = ReadRates(Environment.GetEnvironmentVariable(RatesVariable));
            lock (m_sync)
            {
                m_rates = rates;
                m_connected = true;
            }
        }

        public void Dispose()
        {
            lock (m_sync)
                m_connected = false;
        }

        /// <summary>
        /// Reads lines "FROM TO RATE"; '#' starts a comment line. The reverse of each pair is
        /// 1 / rate unless the file gives that pair itself. No file means no rates.
        /// </summary>
        private static Dictionary<KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double> ReadRates(string fileName)
        {
            var given = new Dictionary<KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double>();
            var reversed = new Dictionary<KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double>();
            if (String.IsNullOrEmpty(fileName))
                return given;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Currency rates file {0} cannot be read: {1}", fileName, ex.Message);
                return given;
            }
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                MTPA_MCSymbolCurrency from, to;
                double rate;
                if (fields.Length != 3
                    || !TryParseCode(fields[0], out from)
                    || !TryParseCode(fields[1], out to)
                    || !Double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rate)
                    || !(rate > 0) || Double.IsInfinity(rate))
                {
                    Trace.TraceWarning("Currency rates file {0}, line {1} is not \"FROM TO RATE\" with known currencies and a positive rate: {2}", fileName, i + 1, line);
                    continue;
                }
                given[new KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>(from, to)] = rate;
                reversed[new KeyValuePair<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>(to, from)] = 1 / rate;
            }
            foreach (var pair in reversed)
            {
                if (!given.ContainsKey(pair.Key))
                    given.Add(pair.Key, pair.Value);
            }
            return given;
        }

        private static bool TryParseCode(string code, out MTPA_MCSymbolCurrency currency)
        {
            currency = MTPA_MCSymbolCurrency.None;
            if (code.Length != 3)
                return false;
            foreach (char c in code)
            {
                if (!Char.IsLetter(c))
                    return false;
            }
            return Enum.TryParse(CurrencyPrefix + code.ToUpperInvariant(), false, out currency);
        }

        private static string CodeOf(MTPA_MCSymbolCurrency currency)
        {
            string name = currency.ToString();
            return name.StartsWith(CurrencyPrefix, StringComparison.Ordinal) ? name.Substring(CurrencyPrefix.Length) : name;
        }
    }
}
