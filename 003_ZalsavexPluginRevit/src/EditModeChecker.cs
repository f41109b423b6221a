/*
 * Tracks whether the host is inside a sketch or edit mode by matching a list of transaction names
 * against a fixed table of start, cancel and finish names. IsInEditMode is meant to be called
 * repeatedly with the latest names: with no mode active it looks for a start name, and once one
 * matches it keeps that entry until its cancel or finish name shows up. The single
 * activeTransaction field is the only state; Reset clears it and IsActiveEditMode reads it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit
{
    internal class EditModeChecker
    {
        // Properties
        // ----------
        public bool IsActiveEditMode => activeTransaction != null;

        // Public methods
        // --------------
        public void Reset() => activeTransaction = null;

        public bool IsInEditMode(IList<string> transactionNames)
        {
            if (activeTransaction == null)
            {
                // Takes the first table entry, in list order, whose Start exactly equals one of
                // the names, so a list holding "Floor" selects the Floor entry; no match leaves
                // the field null.
                activeTransaction = transactionInfos.FirstOrDefault(x => transactionNames.Contains(x.Start));
            }
            else
            {
                // Checked only on calls after the one that set the entry, so a start and its
                // finish arriving in the same list still report edit mode once. For most entries
                // Cancel equals Start, so a later list repeating the start name also ends the
                // mode.
                if (activeTransaction.CancelledOrFinished(transactionNames))
                    activeTransaction = null;
            }

            return activeTransaction != null;
        }

        // Private members
        // ---------------
        private TransactionInfo activeTransaction;

        private class TransactionInfo
        {
            public string Start { get; }
            private string Cancel { get; }
            private string Finish { get; }

            public TransactionInfo(string start, string cancel, string finish)
            {
                Start = start;
                Cancel = cancel;
                Finish = finish;
            }

            /// <summary>
            /// True when either the cancel or the finish name is present; matching is exact string
            /// equality.
            /// </summary>
            public bool CancelledOrFinished(IList<string> transactionNames) => transactionNames.Contains(Cancel) || transactionNames.Contains(Finish);
        }

        /// <summary>
        /// Order matters only when one list holds several start names, because the lookup takes the
        /// first match.
        /// </summary>
        private readonly List<TransactionInfo> transactionInfos = new List<TransactionInfo>
        {
            new TransactionInfo("Edit Sketch", "Edit Sketch", "Finish sketch"),
            new TransactionInfo("Edit Elevation Profile", "Edit Elevation Profile", "Finish sketch"),
            new TransactionInfo("Footprint Roof", "Footprint Roof", "Finish sketch"),
            new TransactionInfo("Extrusion Roof", "Extrusion Roof", "Finish sketch"),
            new TransactionInfo("Floor", "Floor", "Finish sketch"),
            new TransactionInfo("Slab", "Slab", "Finish sketch"),
            new TransactionInfo("Sketch Ceiling", "Sketch Ceiling", "Finish sketch"),
            new TransactionInfo("Ramp", "Ramp", "Finish sketch"),
            new TransactionInfo("Railing", "Railing", "Finish sketch"),
            new TransactionInfo("Opening", "Opening", "Finish sketch"),
            new TransactionInfo("Opening by Face", "Opening by Face", "Finish sketch"),
            new TransactionInfo("Shaft Opening", "Shaft Opening", "Finish sketch"),
            new TransactionInfo("Vertical Opening", "Vertical Opening", "Finish sketch"),
            new TransactionInfo("Edit Profile", "Edit Profile", "Finish sketch"),
            new TransactionInfo("Edit Group", "Cancel Edit Group", "Finish Edit Group"),
            new TransactionInfo("Edit Assembly", "Edit Assembly", "Finish Assembly Edit"),
            new TransactionInfo("Stairs System", "Stairs System", "Finish mode"),
            new TransactionInfo("Modify", "Modify", "Finish Surface"),
            new TransactionInfo("Edit Part", "Edit Part", "Finish mode")
        };
    }
}
