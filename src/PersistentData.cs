/*
 * Serializable container for stored accounts, positions, orders, execution settings and margin
 * settings. ClearAccount drops an account's positions and orders but leaves the account entry
 * itself in Accounts.
 */
using System;
using System.Collections.Generic;

namespace PaperTrading.Engine
{
    [Serializable()]
    internal class PersistentData : IPersistentData
    {
        #region IPersistentData Members

        public Account[] Accounts { get; set; }
        public Position[] Positions { get; set; }
        public Order[] Orders { get; set; }
        public ExecutionSettings Settings { get; set; }
        public MarginSettings Margin { get; set; }

        /// <summary>
        /// A null array stays null; otherwise matching uses case-sensitive string Equals on
        /// AccountName.
        /// </summary>
        private void clearPositions(string acc_name)
        {
            if (Positions == null)
                return;

            List<Position> new_positions = new List<Position>();
            foreach (var pos in Positions)
                if (!pos.AccountName.Equals(acc_name))
                    new_positions.Add(pos);

            // Assigns a new array instead of editing the old one, so a caller still holding the
            // previous array keeps the removed entries.
            Positions = new_positions.ToArray();
        }

        private void clearOrders(string acc_name)
        {
            if (Orders == null)
                return;

            var new_orders = new List<Order>();
            foreach (var o in Orders)
                if (!o.AccountName.Equals(acc_name))
                    new_orders.Add(o);

            Orders = new_orders.ToArray();
        }

        public void ClearAccount(string name)
        {
            clearPositions(name);
            clearOrders(name);
        }

        #endregion IPersistentData Members
    }
}
