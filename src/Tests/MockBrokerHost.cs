/*
 * Test double for IBrokerHost whose only populated member is Channel, the task runner chosen at
 * construction. Collection and provider properties have private setters that are never called, so
 * they read as null. Connection, order and account operations throw NotImplementedException, and
 * reading Converter throws too. The three settings strings are plain auto-properties that keep
 * whatever a test assigns.
 */
using System;
using ATPluginInterfaceInterop;
using IxteTo.ActiveObject;

namespace PaperTrading.Engine.Tests
{
    class MockBrokerHost: IBrokerHost
    {
        /// <summary>
        /// True gives ActiveObjectStub, which processes tasks as soon as each is queued; false uses
        /// ActiveObjectOnWindowMessages, constructed with true.
        /// </summary>
        public MockBrokerHost(bool syncProcessActions)
        {
            if (syncProcessActions)
                Channel = new ActiveObjectStub();
            else
                Channel = new ActiveObjectOnWindowMessages(true);
        }
        #region IBrokerHost Members

        /// <summary>
        /// Channel is the only resource the mock creates, so stopping and disposing it is all
        /// Dispose does.
        /// </summary>
        public void Dispose()
        {
            Channel.Stop();
            Channel.Dispose();
        }

        public void Connect(string dataID)
        {
            throw new NotImplementedException();
        }

        public void Connect(string dataID, bool bNative, bool real)
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Never assigned, so this stays null, as do Positions, Orders and the other private-set
        /// properties.
        /// </summary>
        public IAccounts Accounts
        {
            get; private set;
        }

        public IPositions Positions
        {
            get; private set;
        }

        public IOrders Orders
        {
            get; private set;
        }

        public ISymbolsProviderProxy SymbolDataProvider
        {
            get; private set;
        }

        public IPersistentData PersistentData
        {
            get; private set;
        }

        /// <summary>
        /// Order entry is not simulated; any test path that places, resumes, modifies or cancels an
        /// order fails here.
        /// </summary>
        public int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order)
        {
            throw new NotImplementedException();
        }

        public int PlaceOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, bool bNative)
        {
            throw new NotImplementedException();
        }

        public int ResumeOrder(Instrument Symbol, string Account, MTPA_SOrder3 _order, int _id)
        {
            throw new NotImplementedException();
        }

        public void ModifyOrder(int id, MTPA_SOrder3 _order, MTPA_ModifiableOrderFields fFields)
        {
            throw new NotImplementedException();
        }

        public void CancelOrder(int id)
        {
            throw new NotImplementedException();
        }

        public string AccountInfo
        {
            get;
            set;
        }

        public string ExecutionSettings
        {
            get;
            set;
        }

        public string MarginSettings
        {
            get;
            set;
        }

        public void StopOut(Account account)
        {
            throw new NotImplementedException();
        }

        public void Flush()
        {
            throw new NotImplementedException();
        }

        public void Clear(string account_name)
        {
            throw new NotImplementedException();
        }

        public ISymbolsProvider SymbolsProvider
        {
            get; private set;
        }

        public IOrderAcceptor OrdersAcceptor
        {
            get; private set;
        }

        public ActiveObject Channel
        {
            get; private set;
        }
        #endregion
        #region ICurrencyConverterProvider Members

        /// <summary>
        /// Throws on read, so code that converts between two known, different currencies gets an
        /// exception from this host.
        /// </summary>
        public CurrencyConverterProxy.CurrConverterProxy Converter
        {
            get { throw new NotImplementedException(); }
        }

        #endregion
    }
}
