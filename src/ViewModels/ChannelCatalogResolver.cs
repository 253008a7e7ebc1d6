/*
 * Finds the channels a .cfg names in the built-in catalog. A name is matched with its location
 * when the file gives one, and by name alone otherwise (or when the location no longer fits). The
 * preferred section is searched first, then the section the first name was found in, then the
 * rest, so a file's channels come from one section where they can. Every hit is a ticked copy.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public static class ChannelCatalogResolver
{
    /// <summary>A copy of the channel's definition, without its live state.</summary>
    public static Variable CloneVar(Variable v) => new()
    {
        Name = v.Name, IdName = v.IdName, TypeName = v.TypeName, Unit = v.Unit, Comment = v.Comment,
        Aliases = v.Aliases, Source = v.Source, Did = v.Did, Pos = v.Pos, Address = v.Address, Size = v.Size,
        Factor = v.Factor, Offset = v.Offset, IsReferenceOnly = v.IsReferenceOnly, KwpDynamicLid = v.KwpDynamicLid,
        Selectable = v.Selectable,
    };

    /// <param name="locations">Location per name (same index), or null.</param>
    /// <param name="strictLocation">A name whose location matches nothing is left out instead of matched by name.</param>
    /// <param name="section">Receives the section the first channel was found in.</param>
    /// <param name="currentDid">When set, a channel read through this identifier wins among equal names.</param>
    public static List<Variable> Resolve(MeasCatalog meas, IEnumerable<string> names, List<string>? locations,
        ref int resolvedCount, bool strictLocation, ref string? section, string? prefer = null, int currentDid = 0)
    {
        meas.EnsureLoaded();
        var result = new List<Variable>();
        string? home = null;
        int i = 0;
        foreach (var name in names)
        {
            string? loc = locations != null && i < locations.Count && locations[i].Length > 0 ? locations[i] : null;
            i++;
            var order = new[] { prefer, home }.Where(s => !string.IsNullOrEmpty(s)).Concat(meas.Sections).Distinct();
            (Variable v, string s)? hit = null;
            foreach (var s in order)
            {
                var same = meas.Get(s!).Where(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(v => currentDid != 0 && v.Did == currentDid).ToList();
                var v = same.FirstOrDefault(c => loc == null || string.Equals(c.LocationText, loc, StringComparison.OrdinalIgnoreCase))
                        ?? (strictLocation ? null : same.FirstOrDefault());
                if (v != null) { hit = (v, s!); break; }
            }
            if (hit is not { } h) continue;
            home ??= h.s;
            var c = CloneVar(h.v);
            c.Log = true;
            result.Add(c);
        }
        resolvedCount = result.Count;
        section = home;
        return result;
    }
}
