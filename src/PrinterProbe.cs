/*
 * Picks a local private IPv4 address and probes one host to decide whether it is a network printer
 * and what it is. FindBestIPv4 walks the interfaces that are up, skipping loopback and tunnel
 * ones, and prefers a private address on an interface with an IPv4 gateway. TryProbeAsync reads a
 * model string through SnmpClient.GetStringAsync, falls back to checking TCP port 9100, then reads
 * a serial, and builds a PrinterInfo whose manufacturer is guessed from the model text. Every
 * network step checks the cancellation token.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Bridevel.NetworkPrinterScanner
{
    internal static class NetworkHelper
    {
        /// <summary>
        /// Returns the first private address on an interface with a usable IPv4 gateway; failing
        /// that, the first private address seen; null if there is none.
        /// </summary>
        public static IPAddress FindBestIPv4()
        {
            IPAddress best = null;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                IPInterfaceProperties p = nic.GetIPProperties();
                foreach (UnicastIPAddressInformation u in p.UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    byte[] b = u.Address.GetAddressBytes();
                    // Link-local 169.254.x.x addresses are self-assigned and are skipped.
                    if (b[0] == 169 && b[1] == 254) continue;
                    if (IPAddress.IsLoopback(u.Address)) continue;

                    bool isPrivate =
                        b[0] == 10 ||
                        (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                        (b[0] == 192 && b[1] == 168);

                    bool hasGateway = p.GatewayAddresses
                        .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));

                    if (isPrivate && hasGateway)
                        return u.Address;

                    // Only the first private fallback is kept, so a later private address cannot
                    // replace it.
                    if (best == null && isPrivate)
                        best = u.Address;
                }
            }

            return best;
        }
    }

    internal sealed class PrinterInfo
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Ip { get; set; }
        public string Serial { get; set; }
    }

    internal static class PrinterProbe
    {
        private static readonly string[] SerialOids = { "1.3.6.1.2.1.43.5.1.1.17.1", "1.3.6.1.2.1.25.3.2.1.6.1" };
        private static readonly string[] ModelOids  = { "1.3.6.1.2.1.25.3.2.1.3.1", "1.3.6.1.2.1.1.1.0" };

        /// <summary>
        /// Model OIDs are tried in order and the first non-blank value wins. Returns null only when
        /// no model is found and port 9100 is closed.
        /// </summary>
        public static async Task<PrinterInfo> TryProbeAsync(string ip, CancellationToken token)
        {
            string model = null;
            string serial = null;

            foreach (string oid in ModelOids)
            {
                token.ThrowIfCancellationRequested();
                model = Clean(await SnmpClient.GetStringAsync(ip, oid, 550, token).ConfigureAwait(false));
                if (!string.IsNullOrWhiteSpace(model)) break;
            }

            if (string.IsNullOrWhiteSpace(model))
            {
                // An open port 9100 is taken as enough evidence of a printer, and a fixed
                // placeholder becomes the model.
                bool hasRaw = await IsTcpOpenAsync(ip, 9100, 250, token).ConfigureAwait(false);
                if (!hasRaw) return null;
                model = "네트워크 프린터";
            }

            foreach (string oid in SerialOids)
            {
                token.ThrowIfCancellationRequested();
                serial = Clean(await SnmpClient.GetStringAsync(ip, oid, 450, token).ConfigureAwait(false));
                // A serial longer than 80 characters is rejected. The reset below keeps a rejected
                // value from surviving after the last OID.
                if (!string.IsNullOrWhiteSpace(serial) && serial.Length <= 80) break;
                serial = null;
            }

            return new PrinterInfo
            {
                Manufacturer = DetectManufacturer(model),
                Model = NormalizeModel(model),
                Ip = ip,
                Serial = serial ?? ""
            };
        }

        /// <summary>
        /// Races the connect against a delay and returns true only if the connect finished first
        /// and the client is connected. A faulted connect that finishes first therefore gives
        /// false. Cancelling closes the client through the token registration, and any exception
        /// becomes false.
        /// </summary>
        private static async Task<bool> IsTcpOpenAsync(string ip, int port, int timeoutMs, CancellationToken token)
        {
            using (TcpClient client = new TcpClient())
            using (token.Register(() => { try { client.Close(); } catch { } }))
            {
                try
                {
                    Task connect = client.ConnectAsync(ip, port);
                    Task timeout = Task.Delay(timeoutMs, token);
                    Task done = await Task.WhenAny(connect, timeout).ConfigureAwait(false);
                    return done == connect && client.Connected;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Turns NULs and line breaks into spaces, trims, then collapses runs of spaces: "HP
            // LaserJet\r\n" becomes "HP LaserJet". Blank input and "unknown" in any case give
            // null.
            value = value.Replace("\0", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            if (value.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
            return value;
        }

        private static string NormalizeModel(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Models are capped at 110 characters.
            if (s.Length > 110) return s.Substring(0, 110);
            return s;
        }

        private static string DetectManufacturer(string text)
        {
            // Checks run in order and the first match wins, so "FUJI XEROX" returns XEROX because
            // XEROX is tested before FUJI.
            string t = (text ?? "").ToUpperInvariant();
            if (t.Contains("HEWLETT") || t.Contains(" HP ") || t.StartsWith("HP") || t.Contains("LASERJET")) return "HP";
            if (t.Contains("RICOH")) return "RICOH";
            if (t.Contains("EPSON")) return "EPSON";
            if (t.Contains("XEROX")) return "XEROX";
            if (t.Contains("FUJI") || t.Contains("FUJIFILM")) return "FUJIFILM";
            if (t.Contains("SAMSUNG")) return "SAMSUNG";
            if (t.Contains("KYOCERA")) return "KYOCERA";
            if (t.Contains("CANON")) return "CANON";
            if (t.Contains("BROTHER")) return "BROTHER";
            if (t.Contains("LEXMARK")) return "LEXMARK";
            if (t.Contains("KONICA") || t.Contains("MINOLTA")) return "KONICA MINOLTA";
            if (t.Contains("SHARP")) return "SHARP";
            if (t.Contains("TOSHIBA")) return "TOSHIBA";
            if (t.Contains("OKI")) return "OKI";
            return "UNKNOWN";
        }
    }
}
