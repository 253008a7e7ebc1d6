/*
 * Builds the warning and risk texts shown for one customisation result, as pure static functions
 * with no shared state. IsAddonNotice filters out warnings the addon already shows, and
 * CloneRiskText hands off to FlashCustomisations.CloneEditWarning. StaleNote and RiskNote both
 * return lines that start with "  ! " and end with "\n", so the two notes can be joined. RiskNote
 * only formats what RiskLines selects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// The warning and risk texts the Customisations screen uses on one file.
    /// Static because they are pure text and need no view model.
    /// </summary>
    public static class FlashCustomisationsTexts
    {
        /// <summary>
        /// The start of the set-0 notice that means "the addon only runs on map set 1".
        /// </summary>
        public const string Set0NeverLiveStart = "On this file the map-switch addon only runs";

        /// <summary>The start of the notice that the addon is limited to map set 0.</summary>
        public const string ClonesInertStart = "The addon in this file is limited to map set 0";

        /// <summary>
        /// True when the warning is one the addon already shows - so the same
        /// sentence is not read out twice.
        ///
        /// The match is by wording: a warning starting with the addon's defect text
        /// matches; otherwise, when the addon's live sets are known, the set-0 notice
        /// matches when set 0 is not live, and the limited-to-set-0 notice matches
        /// only when set 0 is the single live set.
        /// </summary>
        public static bool IsAddonNotice(string warning, AddonInfo addon)
        {
            if (string.IsNullOrEmpty(warning) || addon == null) return false;
            // The defect prefix is checked before presence or liveness, so a defect warning
            // matches even when the live sets are unknown.
            if (!string.IsNullOrEmpty(addon.Defect)
                && warning.StartsWith(addon.Defect, StringComparison.Ordinal)) return true;
            // When the live-set list is unknown, null or empty, only the defect match above can
            // apply.
            if (!addon.Present || !addon.LiveKnown || addon.LiveSets == null
                || addon.LiveSets.Length == 0) return false;
            // Worked cases: live sets {0} match only the limited-to-set-0 notice; {0,1} match
            // neither notice; {1} match only the set-0 notice.
            return addon.IsLive(0)
                ? addon.LiveSets.Length == 1 && warning.StartsWith(ClonesInertStart, StringComparison.Ordinal)
                : warning.StartsWith(Set0NeverLiveStart, StringComparison.Ordinal);
        }

        /// <summary>
        /// The clone-edit warning for a match whose addon has a clone block.
        /// Empty when there is no such block.
        /// </summary>
        public static string CloneRiskText(CustomisationMatch match)
        {
            // A null match, a null addon or an empty clone block all give "" rather than a
            // warning.
            return match?.Addon != null && !string.IsNullOrEmpty(match.Addon.CloneBlock)
                ? FlashCustomisations.CloneEditWarning(match.Addon.CloneBlock) : "";
        }

        /// <summary>
        /// The notice that a block checksum the file had stored wrong was recalculated,
        /// one block per line, empty when none went stale.
        /// </summary>
        public static string StaleNote(CustomisationResult result)
        {
            if (result == null || result.BlockCrcs == null) return "";
            StringBuilder sb = new StringBuilder();
            // A change is listed only when it was both stale and rewritten, so a stale block that
            // was left alone adds no line. X8 pads to eight uppercase hex digits, so a stored
            // value of 0x1A prints as 0000001A.
            foreach (BlockCrcChange c in result.BlockCrcs)
                if (c != null && c.WasStale && c.Rewritten)
                    sb.Append("  ! ").Append(c.Block).Append(": the checksum stored in the file you loaded was already wrong (stored 0x")
                      .Append(c.StoredBefore.ToString("X8")).Append(", correct 0x")
                      .Append(c.ComputedBefore.ToString("X8")).Append("); it was recalculated for this edit. Check where this file came from.\n");
            return sb.ToString();
        }

        /// <summary>
        /// One line per changed generic parameter whose catalogue data marks the
        /// change as a risk: its switch state has a warning, the switch itself is
        /// high risk, or the map-level rating is elevated or high. When an entry was
        /// not verified on a car and the text does not already say so, that is added.
        /// </summary>
        public static string[] RiskLines(CustomisationResult result)
        {
            List<string> lines = new List<string>();
            if (result == null || result.Changes == null) return lines.ToArray();
            foreach (ParamChange c in result.Changes)
            {
                // Non-generic parameters and changes that touched no cells never give a risk line.
                if (c == null || c.Param == null || !c.Param.IsGeneric || c.CellsChanged <= 0) continue;
                string text;
                string verification;
                CustomisationSwitchInfo sw = c.Param.SwitchInfo;
                CustomisationMapInfo map = c.Param.Map;
                if (sw != null)
                {
                    verification = sw.Verification ?? "";
                    // The state is found by exact ordinal match of its label against the new
                    // value. A state-level warning takes priority over the switch's own high-risk
                    // text.
                    CustomisationSwitchStateInfo st = sw.States.FirstOrDefault(delegate (CustomisationSwitchStateInfo s) { return string.Equals(s.Label, c.After, StringComparison.Ordinal); });
                    text = st != null ? (st.Warning ?? "") : "";
                    if (text.Length == 0 && sw.RiskClass == "high") text = sw.RiskText ?? "";
                }
                else if (map != null)
                {
                    verification = map.Verification ?? "";
                    // Only "elevated" and "high" map ratings produce text; any other class, or a
                    // null rating, drops the change.
                    text = (map.RiskClass == "elevated" || map.RiskClass == "high") ? (map.RiskText ?? "") : "";
                }
                else continue;
                // Empty text, including a null risk text, drops the change here.
                if (text.Length == 0) continue;
                // The suffix is skipped only when verification is exactly "car-tested" or the text
                // already mentions "on a car" in any case. For example, verification "bench" with
                // "May stall" gives "May stall (not verified on a car)".
                if (!string.Equals(verification, "car-tested", StringComparison.Ordinal)
                    && text.IndexOf("on a car", StringComparison.OrdinalIgnoreCase) < 0)
                    text += " (not verified on a car)";
                lines.Add(c.Param.ShortLabel + ": " + text);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// <see cref="RiskLines"/> as shown lines, one per change, empty when none.
        /// </summary>
        public static string RiskNote(CustomisationResult result)
        {
            // With no risk lines this concatenates nothing and returns "".
            return string.Concat(RiskLines(result).Select(delegate (string t) { return "  ! " + t + "\n"; }));
        }
    }
}
