/*
 * Builds one display row per roller-test module. Each row copies the module's flags and
 * precomputes labels and request previews for the given axle mode, so the row template binds only
 * strings and booleans. A routine write previews as $31 01 or $31 02 with its routine ID. Any
 * other write previews as $2E with the write ID and one data byte.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Services;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>One roller module as shown on the page — the resolved entry plus its
    /// precomputed badges/previews so the row DataTemplate just binds flat fields.</summary>
    public sealed class DynoModuleRow
    {
        public DynoModule Module { get; }
        public string Ecu { get; }
        public string Role { get; }
        public string WriteKind { get; }
        public string ProvenanceLabel { get; }   // inferred / sibling-copy warning, or the source
        public bool IsInferred { get; }
        public bool IsSiblingCopy { get; }
        public bool IsAttested { get; }
        public bool IsTraction { get; }
        public bool IsEngine { get; }
        public bool HasAxleConfig { get; }
        public string MetaText { get; }          // role · write DID · status · request/response
        public string ActivatePreview { get; }   // the exact write that would go out
        public string DeactivatePreview { get; }
        public string AxlePreview { get; }       // the count-1 axle-config write, if any
        public DynoModuleRow(DynoModule m, int axleMode)
        {
            Module = m;
            Ecu = string.IsNullOrEmpty(m.Ecu) ? "(unnamed module)" : m.Ecu;
            Role = m.Role;
            WriteKind = m.WriteKind;
            IsInferred = m.IsInferred;
            IsSiblingCopy = m.IsSiblingCopy;
            IsAttested = m.IsAttested;
            IsTraction = m.IsTraction;
            IsEngine = m.IsEngine;
            HasAxleConfig = m.HasAxleConfig;
            // Inferred takes precedence over sibling-copy. Only when neither applies is the source
            // shown, or "(unspecified)" when it is empty.
            ProvenanceLabel = IsInferred ? "inferred — unverified for this platform"
                              : IsSiblingCopy ? "sibling-copy — write unconfirmed"
                              : string.IsNullOrEmpty(m.Source) ? "(unspecified)" : m.Source;
            // The suffix appears only when HasAddr is set. X3 pads to three hex digits, e.g. 16
            // shows as "0x010".
            string addr = m.HasAddr ? $"  ·  0x{m.ReqId:X3} / 0x{m.RespId:X3}" : "";
            // StatusDid is text and is inserted after "0x" unchanged.
            string status = string.IsNullOrEmpty(m.StatusDid) ? "no status read-back" : "status 0x" + m.StatusDid;
            MetaText = $"{Role}  ·  write 0x{m.WriteDid}  ·  {status}  ·  {WriteKind}{addr}";
            ActivatePreview = WritePreview(m, true, axleMode);
            // Modules with WriteOnDeactivate false show a note instead of an off-write preview.
            DeactivatePreview = m.WriteOnDeactivate ? WritePreview(m, false, axleMode) : "(config module — not written on deactivate)";
            // Shows the axle-config value as four hex digits plus the axle-mode byte. The text is
            // empty when the module has no axle config.
            AxlePreview = m.HasAxleConfig ? $"$2E {m.AxleConfigDidValue:X4} {m.AxleConfigByte(axleMode):X2}  (separate axle-config write)" : "";
        }
        private static string WritePreview(DynoModule m, bool on, int axleMode)
        {
            if (m.IsRoutineWrite)
            {
                return on ? $"$31 01  (routine 0x{m.WriteDidValue:X4})" : $"$31 02  (routine 0x{m.WriteDidValue:X4})";
            }
            // Only the activate byte depends on axleMode. The off byte is fixed, e.g. a write
            // value of 258 with byte 1 previews as "$2E 0102 01".
            byte b = on ? m.ActivateValue(axleMode) : m.OffValue;
            return $"$2E {m.WriteDidValue:X4} {b:X2}";
        }
    }
}
