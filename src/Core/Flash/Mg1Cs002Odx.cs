/*
 * MG1CS002 factory containers. The part numbers whose software the update path may change are
 * vendor data the program does not hold, so the list is empty and the MG1 update refuses.
 */
namespace RamLogger;

public static class Mg1Cs002Odx
{
    public static IEnumerable<string> SparePartBases { get; } = [];
}
