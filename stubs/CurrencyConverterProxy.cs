// Stand-in for the host platform's currency-conversion server (CurrencyConverterProxy).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ATPluginInterfaceInterop;

namespace CurrencyConverterProxy
{
    /// Converts at the rates of the file PAPERTRADING_RATES, one pair a line: "EUR USD 1.08".
    public class CurrConverterProxy : IDisposable
    {
        /// null while not connected (after Dispose, before Restart).
        private Dictionary<Tuple<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double> m_rates;

        public CurrConverterProxy()
        {
            Restart();
        }

        /// Same currency or None on either side gives the amount; a pair with no rate, or no
        /// connection, throws as an unreachable server does.
        public double convert(MTPA_MCSymbolCurrency from, MTPA_MCSymbolCurrency to, double amount)
        {
            if (from == to || from == MTPA_MCSymbolCurrency.None || to == MTPA_MCSymbolCurrency.None)
                return amount;
            double rate;
            var rates = m_rates;
            if (rates == null || !rates.TryGetValue(Tuple.Create(from, to), out rate))
                throw new InvalidOperationException("No conversion from " + from + " to " + to);
            return amount * rate;
        }

        /// Connects and reads the rates (none where PAPERTRADING_RATES is not set); the reverse of
        /// each pair is 1 / rate.
        public void Restart()
        {
            var rates = new Dictionary<Tuple<MTPA_MCSymbolCurrency, MTPA_MCSymbolCurrency>, double>();
            string path = Environment.GetEnvironmentVariable("PAPERTRADING_RATES");
            foreach (string line in path == null ? new string[0] : File.ReadAllLines(path))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                    continue;
                MTPA_MCSymbolCurrency from = currency(f[0]), to = currency(f[1]);
                double rate = Double.Parse(f[2], CultureInfo.InvariantCulture);
                rates[Tuple.Create(from, to)] = rate;
                rates[Tuple.Create(to, from)] = 1 / rate;
            }
            m_rates = rates;
        }

        public void Dispose()
        {
            m_rates = null;
        }

        private static MTPA_MCSymbolCurrency currency(string code)
        {
            return (MTPA_MCSymbolCurrency)Enum.Parse(typeof(MTPA_MCSymbolCurrency), "MTPA_McSymbolCurrency" + code);
        }
    }
}
