/*
 * Tells the ECU family from the channel (or map) names of a log or a definition, and holds the name
 * hints the map correctors use to preselect their channels. The hints are substrings, tried in
 * order, matched ignoring case; the first that occurs in any channel wins.
 */
namespace J2534RamLogger;

public static class EcuDetect
{
    public static readonly string[] Rpm = ["nmot", "Epm_nEng", "engine speed", "rpm"];
    public static readonly string[] Load = ["m_air_cyl", "rl_w", "MoF_rAirCyl", "load", "maf"];
    public static readonly string[] BoostX = ["fac_1_put", "nmot", "Epm_nEng", "rpm"];
    public static readonly string[] BoostY = ["fac_2_put", "pvds", "pssol", "ldsoll", "boost setpoint", "boost"];
    public static readonly string[] BoostCl = ["put_ctl_i", "ldimxr", "ldptv", "i_term", "i-term", "pid"];
    public static readonly string[] BoostOl = ["put_ctl_ff", "put_ff", "ldtvm", "pilot", "feed", "ff"];
    public static readonly string[] LambdaSrc = ["fac_lam_out", "fr_w", "frm_w", "lambda trim", "trim"];
    public static readonly string[] LambdaY = ["m_air_cyl", "rl_w", "load", "maf"];

    /// <summary>"Simos", "Bosch MG1", "Bosch ME7 / MED17" or "unknown".</summary>
    public static string Detect(string[] names)
    {
        bool Any(params string[] keys) => names.Any(n => n != null && keys.Any(k => n.StartsWith(k, StringComparison.OrdinalIgnoreCase)));
        if (Any("fac_lam_out", "m_air_cyl", "iga_cyl_knk", "fac_pow_put", "fac_1_put")) return "Simos";
        if (Any("Epm_", "MoF_", "AirPah_", "Com_")) return "Bosch MG1";
        if (Any("nmot", "rl_w", "pvds_w", "wkr_x", "ldimxr", "tvldst")) return "Bosch ME7 / MED17";
        return "unknown";
    }
}
