using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Miroro.Launcher.Services;

/// <summary>
/// Adresse MAC envoyée à l'API avec la connexion et les appels de session.
/// </summary>
public static class HardwareIdentityService
{
    /// <summary>
    /// La carte active qui porte une passerelle (la sortie réseau réelle) passe avant les autres ;
    /// puis l'Ethernet et le Wi-Fi, puis l'ordre des identifiants pour rester stable d'un appel à
    /// l'autre. Boucle locale, tunnels et adresses nulles sont écartés. "" si aucune ne convient.
    /// </summary>
    public static string GetPrimaryMacAddress()
    {
        try
        {
            var best = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => new { Interface = n, Mac = n.GetPhysicalAddress().GetAddressBytes() })
                .Where(x => x.Mac.Length == 6 && x.Mac.Any(b => b != 0))
                .OrderByDescending(x => HasGateway(x.Interface))
                .ThenByDescending(x => x.Interface.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
                .ThenBy(x => x.Interface.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            return best is null ? "" : Convert.ToHexString(best.Mac);
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }

    /// <summary>
    /// Forme unique "AA:BB:CC:DD:EE:FF" quel que soit le séparateur reçu (":", "-", ".", espaces
    /// ou aucun) ; "" pour une valeur qui n'est pas 12 chiffres hexadécimaux ou qui est nulle.
    /// </summary>
    public static string Normalize(string mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return "";
        }

        var hex = new StringBuilder(12);
        foreach (var c in mac)
        {
            if (Uri.IsHexDigit(c))
            {
                hex.Append(char.ToUpperInvariant(c));
            }
            else if (c is not (':' or '-' or '.' or ' '))
            {
                return "";
            }
        }

        if (hex.Length != 12 || hex.ToString().All(c => c == '0'))
        {
            return "";
        }

        var value = hex.ToString();
        return string.Join(':', Enumerable.Range(0, 6).Select(i => value.Substring(i * 2, 2)));
    }

    private static bool HasGateway(NetworkInterface networkInterface)
    {
        try
        {
            return networkInterface.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any));
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
