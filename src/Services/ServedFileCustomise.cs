/*
 * Wraps the customisation codec so a caller can probe a plain image, customise it, and receive the
 * result only after it passes the same detect, build and write-plan checks a flash would run.
 * Probe and ApplyAndVerify turn exceptions into reasons instead of letting them escape, and
 * VerifyForFlash returns null only for an image that clears every stage. The expected order is
 * Probe, then ApplyAndVerify with the match Probe returned; ShortSha gives the accepted image a
 * short label.
 */
using System;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Result of one customisation pass: either the customised image (<see cref="Result"/>) or a plain-English
/// explanation (<see cref="UserMessage"/>, to put in a dialog) plus the technical detail (<see cref="LogDetail"/>, for
/// the log).</summary>
public sealed class ServedFileCustomiseOutcome
{
    /// <summary>
    /// Stays null whenever any stage failed, so a caller that checks Ok never receives an
    /// unverified result.
    /// </summary>
    public CustomisationResult Result;
    /// <summary>
    /// Needs both a result and an empty message; ApplyAndVerify sets one or the other, never both.
    /// </summary>
    public bool Ok => Result != null && UserMessage.Length == 0;
    public string UserMessage = "";
    public string LogDetail = "";
}

/// <summary>Seam between the flash controls and <see cref="FlashCustomisations"/>: probe a plain file, customise it,
/// and verify the result the same way a flash would use it before anything downstream can touch it.</summary>
public static partial class ServedFileCustomise
{
    /// <summary>Whether <paramref name="plain"/> is one of the supported builds. Returns null with
    /// <paramref name="why"/> filled in when it is not (or the probe throws).</summary>
    public static CustomisationMatch Probe(byte[] plain, out string why)
    {
        // Assigned before the try so the out parameter is set on every path, including a throw.
        why = "";
        try
        {
            string reason;
            var match = FlashCustomisations.Probe(plain, out reason);
            // A null reason from the codec becomes "".
            why = reason ?? "";
            return match;
        }
        catch (Exception ex) { why = "probe failed (" + ex.GetType().Name + ")"; return null; }
    }

    /// <summary>Customise <paramref name="plain"/> and verify the result with <see cref="VerifyForFlash"/>. If anything
    /// fails the outcome carries the reason and no result, and the caller must never flash it.</summary>
    public static ServedFileCustomiseOutcome ApplyAndVerify(byte[] plain, CustomisationMatch match,
                                                            CustomisationRequest request)
    {
        var outcome = new ServedFileCustomiseOutcome();
        CustomisationResult res;
        // A CustomisationException supplies its own user-facing message; any other exception gets
        // a generic message, and only its type and text reach the log.
        try { res = FlashCustomisations.Apply(plain, match, request); }
        catch (CustomisationException ex)
        {
            outcome.UserMessage = ex.UserMessage;
            outcome.LogDetail = ex.Describe();
            return outcome;
        }
        catch (Exception ex)
        {
            // A bug in the codec must not take the whole screen down.
            outcome.UserMessage = "The customisation stopped unexpectedly, so nothing was changed.";
            outcome.LogDetail = "unexpected " + ex.GetType().Name + ": " + ex.Message;
            return outcome;
        }

        // Verification runs before the result is stored in the outcome, so an image that fails it
        // is never exposed.
        string problem = VerifyForFlash(res);
        if (problem != null)
        {
            outcome.UserMessage = "The customised file failed a safety check, so nothing was changed.";
            outcome.LogDetail = "post-build verification: " + problem;
            return outcome;
        }
        outcome.Result = res;
        return outcome;
    }

    /// <summary>The reflash-pipeline verification for one customised image: detect -> build the container -> verify the
    /// build -> mark what would be written -> check the write plan. Null means it may be flashed; anything else is the
    /// refusal reason in plain English.</summary>
    public static string VerifyForFlash(CustomisationResult res)
    {
        try
        {
            // Each check returns the first failure it finds, and later stages run only when the
            // earlier ones pass.
            if (res == null || res.Image == null) return "no customised image";

            var info = FlashFileDetector.Detect(res.Image);
            // Best is null when the detector found no single candidate; Headline then explains
            // why.
            var cand = info.Best;
            if (cand == null)
                return "the customised image is no longer uniquely identified as a flashable file (" + info.Headline + ")";
            // A candidate with a HandOff, one from another family, or one that cannot be built is
            // refused with its own reason, or with a generic reason when BlockReason is empty.
            if (cand.HandOff != null)
                return "the customised image was identified as \"" + cand.Label + "\" (" + cand.HandOff + ")";
            if (cand.Family != FlashFamily.Simos18)
                return "the customised image was identified as \"" + cand.Label + "\", not a Simos18 image";
            if (!cand.CanBuild)
                return string.IsNullOrEmpty(cand.BlockReason) ? "the customised image cannot be built" : cand.BlockReason;

            // Builds the container exactly as the flash path would, then VerifyBuilt compares that
            // container with the customisation result.
            var built = FlashFileDetector.TryBuild(res.Image, cand, "flashfile");
            if (!built.Ok || built.Container == null)
                return string.IsNullOrEmpty(built.Error) ? "the customised image could not be built" : built.Error;
            string buildProblem = FlashCustomisations.VerifyBuilt(built.Container, cand, res);
            if (buildProblem != null)
                return buildProblem;

            // Mark the blocks by role (CAL, plus ASW) before checking the write plan.
            Simos18Codec.FamilyDef fam = null;
            // A failed family lookup leaves fam null, so RoleOf falls back to each block's own
            // names instead of aborting verification.
            try { fam = Simos18Codec.FamilyOf(built.Container); } catch (Exception) { fam = null; }
            // Every block is marked by the shared rule with aswAndCal on, so CheckFlashPlan sees
            // the same selection an ASW-and-CAL flash would use.
            foreach (var b in built.Container.Blocks)
                b.ShouldFlash = Simos18BlockRoles.ShouldFlash(Simos18BlockRoles.RoleOf(fam, b), aswAndCal: true);

            // A null result from the plan check is what lets the image be flashed.
            return FlashCustomisations.CheckFlashPlan(built.Container, res);
        }
        catch (Exception ex)
        {
            // An exception here maps to a refusal, never to an escape.
            return "verification stopped unexpectedly (" + ex.GetType().Name + ")";
        }
    }
}
