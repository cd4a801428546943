/*
 * Declares the callback signatures that the broker's collections and symbol data raise to the
 * host, plus the engine's internal real-time callback, which carries a tick as a single
 * RTTick<double> value rather than as a separate price and volume.
 */
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    public delegate void TItemsChanged<T>(T[] items);

    public delegate void TOnOrderState(Order order);

    public delegate void TOnOrderMessage(int trader, string msg, MTPA_ErrorCodes code);

    public delegate void TOnTrade(double profit, MTPA_MCSymbolCurrency currency, string account);

    public delegate void TOnPosition(Position position);

    /// <summary>
    /// A quote or trade as the host receives it from SymbolDataProvider.
    /// </summary>
    public delegate void RTTick(string brokerSymbolName, double price, long volume);
}

namespace PaperTrading.Engine
{
    internal delegate void TRealTime(string brokerSymbolName, RTTick<double> tick);
}
