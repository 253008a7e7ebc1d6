/*
 * Reads the device's network interfaces and turns them into a plain-English cause for a DoIP probe
 * that got no answer. Enumerate and Describe reduce each interface to a Link with two flags: a
 * link-local address, and a name prefix marking it as not the car. Diagnose then judges a list of
 * Links. On iOS, IosAdapters lists external en adapters with their up state, and
 * DiagnoseIosAdapter judges those. DiagnoseNoAnswer runs both and joins their texts; an empty
 * string from any check means it found nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Answers "did my request ever leave the device, and over which interface?" by reading the
/// platform's own interface table, so the log can name the likely cause when a DoIP probe
/// draws no answer.
/// </summary>
public static class DoIpLinkCheck
{
    /// <summary>
    /// One interface as the checks see it, held in plain fields and filled by Enumerate or
    /// Describe.
    /// </summary>
    public sealed class Link
    {
        public string Name = "";
        public string Ip = "";
        /// <summary>A self-assigned 169.254/16 address: what a computer hands itself when nothing
        /// on that link serves DHCP, i.e. exactly what pointing an Ethernet cable at a car does.</summary>
        public bool LinkLocal;
        /// <summary>Cellular and peer-to-peer wireless interfaces: connectivity, but not wired to
        /// the thing being diagnosed.</summary>
        public bool KnownNotTheCar;
    }

    /// <summary>Every interface carrying an IPv4 address, for the tool's network report.</summary>
    public static List<Link> Enumerate()
    {
        var list = new List<Link>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are dropped before any address lookup, so they
                // never appear in the report or the diagnosis.
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                string ip = "";
                // Each interface has its own try: one whose properties cannot be read keeps an
                // empty address and is then skipped, without ending the whole enumeration.
                try
                {
                    // Takes only the first IPv4 unicast address, so an interface with nothing but
                    // IPv6 ends with an empty address and is left out.
                    foreach (var u in ni.GetIPProperties().UnicastAddresses)
                        if (u.Address.AddressFamily == AddressFamily.InterNetwork) { ip = u.Address.ToString(); break; }
                }
                catch
                {
                }

                if (ip.Length == 0)
                    continue;
                var name = ni.Name ?? "";
                // These flags use the same prefix tests as Describe(name, ip); change one and the
                // other must follow, or the two will build different Links for the same interface.
                list.Add(new Link
                {
                    Name = name,
                    Ip = ip,
                    LinkLocal = ip.StartsWith("169.254.", StringComparison.Ordinal),
                    KnownNotTheCar = name.StartsWith("pdp_ip", StringComparison.OrdinalIgnoreCase)
                                     || name.StartsWith("awdl", StringComparison.OrdinalIgnoreCase)
                                     || name.StartsWith("llw", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catch
        {
            // A platform that will not enumerate interfaces must not be able to stop the
            // diagnosis from running — it is a diagnostic, so degrading it silently is right.
        }

        return list;
    }

    /// <summary>Describe a single (name, ip) as the same <see cref="Link"/> the checks consume.</summary>
    public static Link Describe(string name, string ip) => new()
    {
        Name = name ?? "",
        Ip = ip ?? "",
        LinkLocal = (ip ?? "").StartsWith("169.254.", StringComparison.Ordinal),
        KnownNotTheCar = (name ?? "").StartsWith("pdp_ip", StringComparison.OrdinalIgnoreCase)
                         || (name ?? "").StartsWith("awdl", StringComparison.OrdinalIgnoreCase)
                         || (name ?? "").StartsWith("llw", StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// A DoIP probe that drew no answer: name the real cause if there is one, combining the
    /// iOS adapter readout with the general interface check.
    /// </summary>
    public static string DiagnoseNoAnswer()
    {
        // The iOS readout comes first so its adapter-specific message leads: iOS text A and
        // general text B give "A B", and an empty iOS text returns B alone.
        var ios = DiagnoseIosAdapter(IosAdapters());
        var general = Diagnose(Enumerate());
        return ios.Length > 0 ? (general.Length > 0 ? ios + " " + general : ios) : general;
    }

    /// <summary>The same adapter readout, in the shape those tests use.</summary>
    public sealed record Adapter(string Name, bool Up, string Ip);

    /// <summary>Every iOS <c>en*</c> interface numbered 3 or above, whether or not it is up or
    /// addressed. Empty on other platforms.</summary>
    public static List<Adapter> IosAdapters()
    {
        var found = new List<Adapter>();
        // Off iOS the list is empty, which makes DiagnoseIosAdapter return an empty string.
        if (!OperatingSystem.IsIOS())
            return found;
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Example: "en3" parses to 3 and is kept, "en0" is below 3 and is skipped, and a
                // suffix that is not a number fails to parse and is skipped too.
                var name = ni.Name ?? "";
                // en0/en1/en2 are the built-in interfaces; en3 and up are external adapters.
                if (!name.StartsWith("en", StringComparison.Ordinal) ||
                    !int.TryParse(name.AsSpan(2), out var n) || n < 3)
                    continue;
                var ip = "";
                try
                {
                    foreach (var u in ni.GetIPProperties().UnicastAddresses)
                        if (u.Address.AddressFamily == AddressFamily.InterNetwork)
                        { ip = u.Address.ToString(); break; }
                }
                catch
                {
                }

                // Added whether or not it has an address, because an adapter that is up with no
                // address is exactly what DiagnoseIosAdapter looks for.
                found.Add(new Adapter(name, ni.OperationalStatus == OperationalStatus.Up, ip));
            }
        }
        catch
        {
        }

        return found;
    }

    /// <summary>
    /// Names the iOS adapter problem, if any: an adapter that is up but has no IPv4 address, or
    /// one that reports no link. Empty when an adapter already has a link-local address or no
    /// problem is seen.
    /// </summary>
    public static string DiagnoseIosAdapter(List<Adapter> adapters)
    {
        // Addressed on a link-local subnet: the general diagnosis is the right one.
        if (adapters.Any(a => a.Ip.StartsWith("169.254.", StringComparison.Ordinal)))
            return "";
        // Up with no address: nothing can leave the phone over this adapter.
        var held = adapters.FirstOrDefault(a => a.Up && a.Ip.Length == 0);
        // The address-less case is checked before the down case, so with one adapter of each, only
        // the address message is returned.
        if (held is not null)
            return "The Ethernet adapter (" + held.Name + ") has a link to the car, but iOS has " +
                   "not given it an IP address, so the phone can hear the car but cannot talk to " +
                   "it. Fix it once in iOS: Settings > Ethernet > tap the adapter > Configure IP " +
                   "> Manual, IP Address 169.254.10.10, Subnet Mask 255.255.0.0, leave Router " +
                   "empty.";
        // Reached only when no adapter is up without an address; an empty list passes both checks
        // and returns an empty string.
        var down = adapters.FirstOrDefault(a => !a.Up);
        if (down is not null)
            return "The Ethernet adapter (" + down.Name + ") is plugged into the phone but " +
                   "reports NO LINK: the cable is not carrying a connection to the car. Check " +
                   "the plug is fully home in the OBD port and the ignition is on. The car only " +
                   "switches its Ethernet on when the cable powers the activation pin (8), which " +
                   "a proper ENET/DoIP cable does and a plain patch lead does not.";
        return "";
    }

    /// <summary>
    /// On Android, a hint that OTG may need to be switched on before a USB-C Ethernet adapter
    /// is usable. Empty on other platforms.
    /// </summary>
    private static string AndroidOtgHint => OperatingSystem.IsAndroid()
        ? " On Android: if you are using a USB-C Ethernet adapter, first make sure OTG is " +
          "switched on in the phone's settings (search Settings for 'OTG'; on some phones, " +
          "e.g. Oppo, it is off by default), then unplug and re-plug the adapter and approve " +
          "the USB and VPN prompts."
        : "";

    /// <summary>Pure decision for one run's link picture.</summary>
    public static string Diagnose(List<Link> links)
    {
        // Links without an address are dropped first, so a Link built by Describe with an empty Ip
        // never counts as wired.
        links = links.Where(l => l.Ip.Length > 0).ToList();
        var wired = links.Where(l => !l.KnownNotTheCar).ToList();
        // Either every remaining link has one of the not-the-car prefixes or there are none at
        // all; the message lists them, or says "(nothing)" when the list is empty.
        if (wired.Count == 0)
            return "No interface that could reach a car had an IPv4 address: the request went " +
                   "out only over " + Describe(links) + ". This run did not test the car. " +
                   "Connect a wired Ethernet adapter (USB-C on a phone or a recent Mac) and plug " +
                   "it into the car's OBD Ethernet pins." + AndroidOtgHint;
        // No 169.254 address on any interface that could reach the car.
        if (!wired.Any(l => l.LinkLocal))
            return "No interface has a self-assigned 169.254.x.x address, which is what a direct " +
                   "cable to the car produces when nothing is serving DHCP on it. The request went " +
                   "out on " + Describe(wired) + " -- if the car is not on that network, it never " +
                   "heard this. Two things to check, in order: (1) a wired adapter is actually " +
                   "connected and the cable is in the OBD port; (2) the cable asserts the " +
                   "ISO 13400 activation line (pin 8) -- a vehicle's DoIP entity stays switched " +
                   "off without it, so a plain patch lead into the OBD socket will sit there " +
                   "silently." + AndroidOtgHint;
        // Reaching here means at least one link that could reach the car has a 169.254 address, so
        // the interface check has nothing to add.
        return "";
    }

    /// <summary>
    /// Joins "name ip" pairs with ", " and returns "(nothing)" for an empty sequence, so the
    /// message never ends in a blank.
    /// </summary>
    private static string Describe(IEnumerable<Link> links)
    {
        var parts = links.Select(l => l.Name + " " + l.Ip).ToArray();
        return parts.Length == 0 ? "(nothing)" : string.Join(", ", parts);
    }
}
