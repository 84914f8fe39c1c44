/*
 * Decides whether an audit event passes, using an ordered list of match rules over component, a
 * numeric action and a text subaction. The constructor fixes how many rows there will be, AddRow
 * fills them in order, and ToString and IsAllowed both throw until every slot is filled. A row
 * that matches inverts the default, so rows act as exceptions. With a default of allow, a matching
 * row blocks the event; with a default of deny, a matching row admits it.
 */
using System;
using System.Text;

namespace DbAuditServer
{
    public class AuditFilter
    {
        /// <summary>
        /// One rule. A null or empty component or subaction low bound acts as a wildcard for that
        /// field.
        /// </summary>
        private class AuditFilterRow
        {
            /// <summary>
            /// Either a specific component, or null to match any component
            /// </summary>
            public string Component { get; private set; }

            /// <summary>
            /// An ActionLow of -1 turns the action check off; any other value sets an inclusive
            /// range from ActionLow to ActionHigh.
            /// </summary>
            public int ActionLow { get; private set; }
            public int ActionHigh { get; private set; }

            /// <summary>
            /// A low bound on its own means an exact case-insensitive match. With both bounds set,
            /// the subaction must fall inside an inclusive string range.
            /// </summary>
            public string SubactionLow { get; private set; }
            public string SubactionHigh { get; private set; }


            public AuditFilterRow(string component, int actionLow, int actionHigh, string subactionLow, string subactionHigh)
            {
                this.Component = component;
                this.ActionLow = actionLow;
                this.ActionHigh = actionHigh;
                this.SubactionLow = subactionLow;
                this.SubactionHigh = subactionHigh;
            }

            /// <summary>
            /// Returns true only when every field that is constrained passes. For example, the row
            /// (null, 10, 20, "", "") matches any component with action 15, but fails action 21.
            /// </summary>
            public bool Matches(string component, int action, string subaction)
            {
                if (!string.IsNullOrEmpty(this.Component) && !this.Component.Equals(component, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (this.ActionLow != -1)
                {
                    if ((action < this.ActionLow) || (action > this.ActionHigh))
                        return false;
                }

                if (!string.IsNullOrEmpty(this.SubactionLow))
                {
                    // if no subactionHigh, then do an exact match
                    if (string.IsNullOrEmpty(this.SubactionHigh))
                    {
                        if (!this.SubactionLow.Equals(subaction, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                    else if ((subaction.CompareTo(this.SubactionLow) < 0) || (subaction.CompareTo(this.SubactionHigh) > 0))
                        return false;
                }
                return true;
            }
        }

        public bool DefaultIsAllow { get; private set; }

        private AuditFilterRow[] filterRows;
        /// <summary>
        /// Index of the next free slot, which is also the number of rows added so far.
        /// </summary>
        private int currentRow;

        /// <summary>
        /// rowCount fixes the capacity. With zero rows, IsAllowed always returns DefaultIsAllow.
        /// </summary>
        public AuditFilter(bool defaultIsAllow, int rowCount)
        {
            this.DefaultIsAllow = defaultIsAllow;

            this.filterRows = new AuditFilterRow[rowCount];
            this.currentRow = 0;
        }

        public void AddRow(string component, int actionLow, int actionHigh, string subactionLow, string subactionHigh)
        {
            if (this.currentRow >= this.filterRows.Length)
                throw new InvalidOperationException("Too many filter-rows");

            this.filterRows[this.currentRow++] = new AuditFilterRow(component, actionLow, actionHigh, subactionLow, subactionHigh);
        }

        public void CheckAllRowsAdded()
        {
            if (this.currentRow != this.filterRows.Length)
                throw new InvalidOperationException("Not all filter-rows have been added");
        }

        /// <summary>
        /// Writes a header line "default|count" followed by one pipe-separated line per row, with
        /// null fields left empty. For example, a deny default with one row gives "false|1\n" plus
        /// that row's line.
        /// </summary>
        public override string ToString()
        {
            CheckAllRowsAdded();

            // Capacity guess: 10 characters for the header plus about 100 per row.
            StringBuilder sb = new StringBuilder(10 + 100 * this.filterRows.Length);

            sb.AppendFormat("{0}|{1}\n", this.DefaultIsAllow ? "true" : "false", this.filterRows.Length);
            foreach (AuditFilterRow af in this.filterRows)
            {
                sb.AppendFormat("{0}|{1}|{2}|{3}|{4}\n", af.Component, af.ActionLow, af.ActionHigh, af.SubactionLow, af.SubactionHigh);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Because every matching row returns the same value, row order does not affect the result.
        /// For example, with DefaultIsAllow true and one matching row, the result is false.
        /// </summary>
        public bool IsAllowed(string component, int action, string subaction)
        {
            CheckAllRowsAdded();

            foreach (AuditFilterRow row in this.filterRows)
            {
                if (row.Matches(component, action, subaction))
                    return !this.DefaultIsAllow;
            }

            return this.DefaultIsAllow;
        }
    }
}
