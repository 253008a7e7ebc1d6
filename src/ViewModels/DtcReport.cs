/*
 * Turns the last fault-code read into a plain-text report for copying. The report has a header
 * with the share time and app version, then the last logged read line or else the selected module,
 * then the ECU identity or a note on why it is missing, then a result count, and finally one
 * numbered entry per fault code. LastReadLine pulls that read line out of the session log, and its
 * result is the natural input for Build's lastReadLine. ModuleDtcGroup keeps one module's rows
 * together with whether the module answered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static J2534RamLogger.Avalonia.Services.EcuIdentity;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>One module's read. <paramref name="Answered"/> is false when it was read but didn't answer,
    /// so the group can say that instead of implying "no faults found".</summary>
    public sealed class ModuleDtcGroup
    {
        public string Title { get; }
        public string Outcome { get; }
        public bool Answered { get; }
        public IReadOnlyList<DtcRow> Rows { get; }
        public bool HasRows => Rows.Count > 0;

        /// <summary>
        /// Stores the arguments as given; HasRows reads Rows.Count, and Outcome is the text shown
        /// for the module's read.
        /// </summary>
        public ModuleDtcGroup(string title, bool answered, IReadOnlyList<DtcRow> rows, string outcome)
        {
            Title    = title;
            Answered = answered;
            Rows     = rows;
            Outcome  = outcome;
        }
    }

    /// <summary>Builds the fault-code report shown for Copy. Kept out of the window so we can say which
    /// module answered and that the module was asked — "no faults" and "didn't ask" read the same
    /// otherwise, and we don't say a module is clean when we never got it to answer.</summary>
    public static class DtcReport
    {
        /// <summary>
        /// Every string argument is read through Length, so each must be non-null; only id may be
        /// null, and then identityNote explains its absence.
        /// </summary>
        public static string Build(
            IReadOnlyList<DtcRow> rows, string lastReadLine, string selectedModule,
            Identity? id, string identityNote, string appVersion, DateTime shared)
        {
            var sb = new StringBuilder();
            sb.AppendLine("GalsatixLogger fault codes");
            sb.AppendLine("-------------------------");
            // A fixed 24-hour, minute-precision format with the invariant culture gives the same
            // timestamp text on every machine locale.
            sb.AppendLine("Shared:    " + shared.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine("App:       " + appVersion);
            // The logged read line wins because it records the per-module outcome; the selected
            // module is shown only when no read was logged, and neither line appears when both are
            // empty.
            if (lastReadLine.Length > 0)
                sb.AppendLine("Last read: " + lastReadLine);
            else if (selectedModule.Length > 0)
                sb.AppendLine("Module:    " + selectedModule);

            if (id != null)
            {
                // An empty VIN is spelled out rather than left blank, so a missing value is not
                // mistaken for a dropped field.
                sb.AppendLine("VIN:       " + (id.Vin.Length > 0 ? id.Vin : "not reported by this module"));
                // Only the identity fields the ECU returned are kept, joined by "  |  ". For
                // example, Name "X" and Part "12" give "X  |  part 12".
                var bits = new List<string>();
                if (id.Name.Length     > 0) bits.Add(id.Name);
                if (id.Part.Length     > 0) bits.Add("part "     + id.Part);
                if (id.SwVersion.Length> 0) bits.Add("software " + id.SwVersion);
                if (id.HwNumber.Length > 0) bits.Add("hardware " + id.HwNumber);
                if (id.Odx.Length      > 0) bits.Add("dataset "  + id.Odx);
                // When every identity field is empty, the line says so outright instead of
                // printing an empty ECU line.
                sb.AppendLine("ECU:       "
                    + (bits.Count > 0 ? string.Join("  |  ", bits)
                       : "the ECU answered none of its identity requests"));
            }
            else if (identityNote.Length > 0)
                sb.AppendLine("ECU:       identity " + identityNote);

            // Not "Fault codes: none found" on its own — that would also read as "the module is clean"
            // when the module was never asked.
            sb.AppendLine("Result:    " + (rows.Count == 0
                ? "no fault codes stored"
                : rows.Count + " fault code" + (rows.Count == 1 ? "" : "s")));
            sb.AppendLine();

            // Entries are numbered from 1. A row with Code "P0100", a manufacturer code and a
            // description prints as "1. P0100  (mfr …)  description". A status line is indented
            // beneath the entry only when Status is non-empty.
            int n = 0;
            foreach (var r in rows)
            {
                n++;
                sb.Append(n).Append(". ").Append(r.Code);
                if (r.HasMfrCode) sb.Append("  (mfr ").Append(r.MfrCode).Append(')');
                if (r.Description.Length > 0) sb.Append("  ").Append(r.Description);
                sb.AppendLine();
                if (r.Status.Length > 0) sb.Append("     status: ").AppendLine(r.Status);
            }
            return sb.ToString();
        }

        /// <summary>The per-module outcome of the last read, taken from the session log rather than from
        /// what the window has drawn — so the copied report can still say a module was asked and gave no
        /// answer after the view moves on. Empty when no read has been logged.</summary>
        public static string LastReadLine(IEnumerable<string> logLines)
        {
            // The log is walked newest-first, so the most recent line containing "[Read DTCs]"
            // wins. The match is ordinal, so it is case-sensitive. Reverse buffers the whole
            // sequence before the walk starts.
            foreach (var l in logLines.Reverse())
                if (l.Contains("[Read DTCs]", StringComparison.Ordinal)) return l.Trim();
            // An empty result means no read was logged, which Build answers by falling back to the
            // selected module.
            return "";
        }
    }
}
