/*
 * Decides whether RAM-address channels may load by comparing the config file's software key with a
 * reading taken from the connected ECU. DecideAsync checks scope, waits for a connection, reads
 * the ECU, and on anything but a match asks the operator through a hook to drop the channels,
 * retry once or load them unverified. An unverified load is remembered as an acknowledgement key
 * tied to one client object, so it is not asked again until the key or client changes or Forget
 * runs.
 */
using System.Security.Cryptography;
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Checks RAM-address channels against the ECU's software build before they are read,
/// and remembers the operator's consent to load them unverified for the current client.
/// </summary>
public sealed class BmwRamGuard
{
    /// <summary>
    /// Holds the client the stored acknowledgements belong to, compared by reference identity.
    /// </summary>
    private object _ackClient;
    private readonly HashSet<string> _acks = new(StringComparer.Ordinal);

    public static bool IsRam(Variable v)
    {
        // Reference-only and zero-address entries count as non-RAM.
        return v.Source == VarSource.Ram && !v.IsReferenceOnly && v.Address != 0u;
    }

    public static string RamSig(IEnumerable<Variable> vars)
    {
        // Each channel becomes hex address plus size, e.g. address 0x401000 with size 4 gives
        // "00401000/4"; sorting makes the signature independent of channel order.
        var entries = vars.Where(IsRam)
            .Select(v => v.Address.ToString("X8") + "/" + v.Size.ToString())
            .OrderBy(x => x, StringComparer.Ordinal);
        using (var sha = SHA256.Create())
        {
            // Only the first 6 hash bytes are kept, giving 12 hex characters.
            return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(string.Join(",", entries))), 0, 6).Replace("-", "");
        }
    }

    public static bool InScope(bool bmwSession, AswFileIdentity file, IEnumerable<Variable> vars)
    {
        // The session flag or the file's mark puts the config in scope, but only if it holds at
        // least one RAM channel.
        if (bmwSession || (file != null && file.BmwMarked))
            return vars.Any(IsRam);
        return false;
    }

    public static List<Variable> StripRam(IEnumerable<Variable> vars)
    {
        return vars.Where(v => !IsRam(v)).ToList();
    }

    public static string AckKey(string ecuSha, string fileKey, int leaseId, SvkReading car, string ramSig = "")
    {
        // Keys are sorted so reporting order does not change the result; a missing or failed
        // reading becomes "(unread)".
        string carPart = car != null && car.Ok
            ? string.Join(" ", car.Keys.OrderBy(k => k, StringComparer.Ordinal))
            : "(unread)";
        // Without an .ecu hash the RAM signature is used instead, so the key still changes when
        // RAM addresses or sizes change.
        string ecuPart = string.IsNullOrEmpty(ecuSha) ? "(no .ecu)#" + ramSig : ecuSha;
        // Including the lease id means a new lease no longer matches earlier acknowledgements.
        return ecuPart + "|" + (string.IsNullOrEmpty(fileKey) ? "(none)" : fileKey) + "|" + carPart + "|lease " + leaseId.ToString();
    }

    public bool IsAcked(object client, string key)
    {
        return client != null && _ackClient == client && _acks.Contains(key);
    }

    private void Ack(object client, string key)
    {
        // Acknowledgements belong to one client at a time: a new client wipes the previous
        // client's keys first.
        if (_ackClient != client)
        {
            _acks.Clear();
            _ackClient = client;
        }
        _acks.Add(key);
    }

    public void Forget()
    {
        _acks.Clear();
        _ackClient = null;
    }

    public static RamPrompt PromptFor(AswVerdict v, string detail, int ram, int did, bool allowRetry)
    {
        // A mismatch offers neither unverified loading nor retry, so every choice ends with the
        // RAM channels stripped.
        if (v == AswVerdict.Mismatch)
        {
            return new RamPrompt
            {
                Verdict = v,
                RamCount = ram,
                DidCount = did,
                AllowUnverified = false,
                AllowRetry = false,
                Title = "RAM addresses are for different software",
                Body = "This ECU is not running the software build this config was made for: " + detail + ".\n\n"
                     + "RAM addresses are linker-set per software build: on other software these RAM channels read other memory and can show plausible but WRONG values. The "
                     + ram.ToString() + " RAM channel(s) will NOT be loaded. "
                     + (did > 0 ? did.ToString() + " DID channel(s) are unaffected and will load." : "Nothing else is in this config.")
                     + "\n\nUse a config built for this ECU's software."
            };
        }
        return new RamPrompt
        {
            Verdict = v,
            RamCount = ram,
            DidCount = did,
            AllowUnverified = true,
            AllowRetry = allowRetry,
            Title = "Cannot confirm the software build",
            Body = "The app cannot confirm that this config's RAM addresses are for this ECU's software: " + detail + ".\n\n"
                 + "RAM addresses are linker-set per software build: on other software these RAM channels read other memory and can show plausible but WRONG values. "
                 + (did > 0 ? did.ToString() + " DID channel(s) are unaffected." : "")
                 + "\n\nLoad the " + ram.ToString() + " RAM channel(s) only if you KNOW this ECU runs the build the config was made for. They will be marked UNVERIFIED on screen and in the recording's file name."
        };
    }

    public async Task<RamGuardResult> DecideAsync(List<Variable> vars, AswFileIdentity comm, string ecuSha, bool bmwSession,
        bool connected, object client, Func<int> leaseId, Func<Task<SvkReading>> readSvk,
        Func<RamPrompt, Task<RamChoice>> hook, Action<string> post)
    {
        if (!InScope(bmwSession, comm, vars))
            return new RamGuardResult { Vars = vars, State = RamState.NotInScope };

        int ram = vars.Count(IsRam);
        // Everything that is not RAM counts here, e.g. 5 channels with 3 RAM gives did 2.
        int did = vars.Count - vars.Count(IsRam);
        // Without a live client nothing is read or stripped; the channels stay as they are, marked
        // pending.
        if (!connected || client == null)
        {
            return new RamGuardResult
            {
                Vars = vars,
                State = RamState.Pending,
                Banner = $"{ram} RAM channel(s) not yet checked against the ECU's software -- they are checked when you connect, before anything is read."
            };
        }

        // The file key is used only when its state is Known; otherwise an empty key is decided on.
        string fileKey = comm != null && comm.State == AswKeyState.Known ? comm.Key : "";
        AswKeyState keyState = comm != null ? comm.State : AswKeyState.None;
        int retries = 0;
        string detail = null;

        while (true)
        {
            SvkReading car;
            try
            {
                car = await readSvk();
            }
            catch (Exception ex)
            {
                // A throwing read becomes a failed reading, so the decision and prompt still run.
                car = SvkReading.Failed("read failed: " + ex.Message, null);
            }

            AswVerdict verdict = BmwAswKey.Decide(fileKey, keyState, car, ref detail);
            post(BmwAswKey.LogLine(verdict, fileKey, car, detail));
            if (verdict == AswVerdict.Match)
                return new RamGuardResult { Vars = vars, State = RamState.Matched, Verdict = verdict, Detail = detail };

            // leaseId is called on every pass, so a lease change during a retry yields a new key.
            string ackKey = AckKey(ecuSha, fileKey, leaseId(), car, RamSig(vars));
            string banner = "RAM channels UNVERIFIED -- " + detail + ".";
            // A stored acknowledgement skips the prompt only for Unconfirmed; a mismatch always
            // prompts.
            if (verdict == AswVerdict.Unconfirmed && IsAcked(client, ackKey))
                return new RamGuardResult { Vars = vars, State = RamState.AckedUnverified, Verdict = verdict, Detail = detail, Banner = banner };

            // Retry is offered at most once, and only when the file key is known but the ECU
            // reading failed.
            bool allowRetry = verdict == AswVerdict.Unconfirmed && keyState == AswKeyState.Known && !car.Ok && retries == 0;
            RamPrompt prompt = PromptFor(verdict, detail, ram, did, allowRetry);

            RamChoice choice;
            if (hook == null)
            {
                // With no hook, or when the hook throws, the choice falls back to DidOnly.
                choice = RamChoice.DidOnly;
            }
            else
            {
                try
                {
                    choice = await hook(prompt);
                }
                catch
                {
                    choice = RamChoice.DidOnly;
                }
            }

            // A choice the prompt did not offer is ignored and ends on the strip path below.
            if (choice == RamChoice.Retry && prompt.AllowRetry)
            {
                retries++;
                continue;
            }

            if (choice == RamChoice.LoadUnverified && prompt.AllowUnverified)
            {
                Ack(client, ackKey);
                post($"RAM channels loaded UNVERIFIED at the operator's request ({ram} RAM channel(s)): {detail}.");
                return new RamGuardResult { Vars = vars, State = RamState.AckedUnverified, Verdict = verdict, Detail = detail, Banner = banner };
            }

            // Every remaining choice removes the RAM channels and reports how many were dropped.
            List<Variable> kept = StripRam(vars);
            post($"{ram} RAM channel(s) not loaded ({(verdict == AswVerdict.Mismatch ? "built for other software" : "software build not confirmed")}): {detail}. "
                 + (kept.Count > 0 ? $"{kept.Count} DID channel(s) kept." : "Nothing else to load."));
            return new RamGuardResult { Vars = kept, State = RamState.Stripped, Verdict = verdict, Detail = detail, Dropped = ram };
        }
    }
}
