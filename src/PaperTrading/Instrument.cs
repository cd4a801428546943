using System;
using ATPluginInterfaceInterop;

namespace PaperTrading
{
    /// <summary>
    /// A symbol as orders and positions name it. Its ID comes from the name, exchange and
    /// category only, so the same symbol is the same key whatever its price settings.
    /// </summary>
    [Serializable]
    public sealed class Instrument : IEquatable<Instrument>
    {
        private readonly MTPA_MCSymbolInfo2 m_info;

        public Instrument(MTPA_MCSymbolInfo2 info)
        {
            m_info = info;
        }

        public MTPA_MCSymbolInfo2 Info { get { return m_info; } }

        public string ID
        {
            get { return m_info.SymbolName + "|" + m_info.SymbolExchange + "|" + (int)m_info.SymbolCategory; }
        }

        public bool Equals(Instrument other)
        {
            return !ReferenceEquals(other, null) && ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Instrument);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override string ToString()
        {
            return m_info.SymbolName + " (" + m_info.SymbolExchange + ")";
        }
    }
}
