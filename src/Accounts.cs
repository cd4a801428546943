/*
 * Maintains per-account performance snapshots for the broker host. The constructor subscribes to
 * position and trade events on Host.Positions, and Dispose removes both handlers. A closed trade
 * adds its profit, converted to the account currency, to the stored balance. Each event then
 * builds a fresh snapshot with open P/L, frozen capital and vested capital summed over that
 * account's positions, queues it by account name and flushes the queue through _added_or_changed.
 * RequestUpdates queues a snapshot for every stored account before flushing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATPluginInterfaceInterop;

namespace PaperTrading.Engine
{
    [Serializable()]
    internal sealed class Accounts : CollectionItems<Account, AccountObject>, IAccounts, IQueryProcessor
    {
        #region fields

        private readonly IBrokerHost Host;
        /// <summary>
        /// Pending snapshots keyed by account name. Dictionary.Add throws on a name already
        /// present, so each add path ends with sendInfo, which empties the map.
        /// </summary>
        private Dictionary<string, AccountObject> _accountChanges =
            new Dictionary<string, AccountObject>();

        #endregion fields

        public Accounts(IBrokerHost _Host)
            : base(null)
        {
            Host = _Host;
            Host.Positions.OnPosition += OnPosition;
            Host.Positions.OnTrade += Positions_OnTrade;
        }

        public override void Dispose()
        {
            Host.Positions.OnTrade -= Positions_OnTrade;
            Host.Positions.OnPosition -= OnPosition;
            base.Dispose();
        }

        #region event handlers

        void OnPosition(Position _position)
        {
            // An account name missing from the stored data queues a null snapshot, since
            // AccountByName and AccountPerformance both return null then.
            _accountChanges.Add(_position.AccountName, AccountPerformance(AccountByName(_position.AccountName)));
            sendInfo();
        }

        private void Positions_OnTrade(double Profit, MTPA_MCSymbolCurrency profitCurrency, string Account)
        {
            // Without stored data nothing is credited or queued for this trade.
            if (Host.PersistentData == null)
                return;
            // Every stored account with this exact name is credited, not just the first match.
            foreach (var acc in Host.PersistentData.Accounts)
            {
                if (acc.Name == Account)
                    acc.Balance += ConvertProfit(acc, Profit, profitCurrency);
            }
            _accountChanges.Add(Account, AccountPerformance(AccountByName(Account)));
            sendInfo();
        }

        private double ConvertProfit(Account account, double Profit, MTPA_MCSymbolCurrency profitCurrency)
        {
            double profit = Profit;
            // Converts only when both currencies are known and differ. If either is None the
            // amount passes through unchanged; for example, a profit of 120 with an account
            // currency of None returns 120.
            if (account.CurrencyCode != profitCurrency
                && account.CurrencyCode != MTPA_MCSymbolCurrency.None
                && profitCurrency != MTPA_MCSymbolCurrency.None)
            {
                // A converter failure is reported to the order acceptor and the unconverted amount
                // is returned, so the caller still gets a value.
                try
                {
                    profit = Host.Converter.convert(profitCurrency, account.CurrencyCode, Profit);
                }
                catch (Exception)
                {
                    Host.OrdersAcceptor.OnCurrencyConverterNotAccepted();
                }
            }
            return profit;
        }

        #endregion event handlers

        #region IQueryProcessor Members

        void IQueryProcessor.RequestUpdates()
        {
            fillAllAccounts();
            sendInfo();
        }

        #endregion IQueryProcessor Members

        #region local methods

        /// <summary>
        /// Linear scan with case-sensitive string Equals. Returns the first match, or null when
        /// there is no match or no stored data.
        /// </summary>
        public Account AccountByName(String acc_name)
        {
            if (Host.PersistentData == null)
                return null;
            foreach (var acc in Host.PersistentData.Accounts)
            {
                if (acc.Name.Equals(acc_name))
                {
                    return acc;
                }
            }
            return null;
        }

        public AccountObject AccountPerformance(Account acc)
        {
            if (acc == null)
                return null;

            // Each position's amount is converted from its symbol currency before summing; an
            // account with no positions sums to 0.
            double openPL = (from pos in Host.Positions.Items
                             where pos.AccountName == acc.Name
                             select ConvertProfit(acc, pos.OpenPL, pos.Symbol.Info.SymbolCurrency)).Sum();
            double freezeCapital = (from pos in Host.Positions.Items
                                    where pos.AccountName == acc.Name
                                    select ConvertProfit(acc, pos.FreezeCapital, pos.Symbol.Info.SymbolCurrency)).Sum();
            double vestedCapital = (from pos in Host.Positions.Items
                                    where pos.AccountName == acc.Name
                                    select ConvertProfit(acc, pos.VestedCapital, pos.Symbol.Info.SymbolCurrency)).Sum();

            // Builds a new Account rather than editing the stored one, so a snapshot never changes
            // the persisted balance. Equity is balance plus open P/L, e.g. 10000 + (-250) = 9750.
            return new AccountObject(this,
              new Account()
                {
                    Balance = acc.Balance,
                    Name = acc.Name,
                    Currency = acc.Currency,
                    CurrencyCode = acc.CurrencyCode,
                    OpenPL = openPL,
                    Equity = acc.Balance + openPL,
                    FreezeCapital = freezeCapital,
                    VestedCapital = vestedCapital
                });
        }

        public Account AccountPerformance(String acc_name)
        {
            return AccountPerformance(AccountByName(acc_name)).Item;
        }
        public bool Contain(String acc_name)
        {
            return null != AccountByName(acc_name);
        }

        private void fillAllAccounts()
        {
            if (Host.PersistentData == null)
                return;
            lock (_accountChanges)
                foreach (var acc in Host.PersistentData.Accounts)
                    _accountChanges.Add(acc.Name, AccountPerformance(acc));
        }

        /// <summary>
        /// Reports each queued snapshot in its own _added_or_changed call, then clears the queue
        /// under the same lock.
        /// </summary>
        private void sendInfo()
        {
            lock (_accountChanges)
            {
                foreach (var account in _accountChanges.Values)
                    _added_or_changed(new[] { account });
                _accountChanges.Clear();
            }
        }
        #endregion local methods
    }
}
