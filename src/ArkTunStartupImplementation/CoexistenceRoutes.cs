using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ArkTunStartupImplementation
{
    /// <summary>
    /// IPv4 prefixes the host routes on-link into its own TUN adapter while another tunnel keeps
    /// its routes. Install adds them to the active routing table through the IP Helper API, bound
    /// to the adapter's LUID, and Release deletes exactly the rows Install added.
    /// </summary>
    internal sealed class CoexistenceRoutes
    {
        /// <summary>
        /// The IPv4 fields of MIB_IPFORWARD_ROW2, which is 104 bytes on x86 and x64. The
        /// destination is a SOCKADDR_INET at 12 with its prefix length at 40, and the next hop a
        /// SOCKADDR_INET at 44; an all-zero next hop means on-link.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 104)]
        struct RouteRow
        {
            [FieldOffset(0)] public ulong InterfaceLuid;
            [FieldOffset(8)] public uint InterfaceIndex;
            [FieldOffset(12)] public ushort DestinationFamily;
            [FieldOffset(16)] public uint DestinationAddress;
            [FieldOffset(40)] public byte DestinationPrefixLength;
            [FieldOffset(44)] public ushort NextHopFamily;
            [FieldOffset(84)] public uint Metric;
        }
        [DllImport("iphlpapi.dll")]
        static extern void InitializeIpForwardEntry(ref RouteRow row);
        [DllImport("iphlpapi.dll")]
        static extern int CreateIpForwardEntry2(ref RouteRow row);
        [DllImport("iphlpapi.dll")]
        static extern int DeleteIpForwardEntry2(ref RouteRow row);
        [DllImport("iphlpapi.dll")]
        static extern int ConvertInterfaceGuidToLuid(ref Guid id, out ulong luid);

        const ushort InterNetwork = 2;
        readonly object[] requested;
        readonly List<RouteRow> prefixes = new List<RouteRow>();
        readonly List<RouteRow> installed = new List<RouteRow>();

        internal CoexistenceRoutes(object[] requested) { this.requested = requested; }

        /// <summary>
        /// Number of routes installed and not yet released.
        /// </summary>
        internal int Count { get { return installed.Count; } }

        /// <summary>
        /// Every entry must be an IPv4 prefix such as "10.0.0.0/8" without host bits, since
        /// CreateIpForwardEntry2 refuses anything else only after the core has started.
        /// </summary>
        internal void ValidateBeforeStart()
        {
            prefixes.Clear();
            if (requested == null) throw new IOException("TUN_COEXISTENCE_ROUTE_INVALID");
            foreach (object item in requested) {
                string text = item as string;
                int slash = text == null ? -1 : text.IndexOf('/');
                IPAddress address;
                byte length;
                if (slash < 0 || !IPAddress.TryParse(text.Substring(0, slash), out address) ||
                    address.AddressFamily != AddressFamily.InterNetwork ||
                    !byte.TryParse(text.Substring(slash + 1), out length) || length > 32)
                    throw new IOException("TUN_COEXISTENCE_ROUTE_INVALID");
                uint network = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                uint host = (uint)IPAddress.NetworkToHostOrder((int)network);
                if (length < 32 && (host & (uint.MaxValue >> length)) != 0)
                    throw new IOException("TUN_COEXISTENCE_ROUTE_INVALID");
                prefixes.Add(new RouteRow { DestinationAddress = network, DestinationPrefixLength = length });
            }
        }

        /// <summary>
        /// The rows are bound to the adapter's LUID from its GUID. Each row is recorded as soon as
        /// it exists, so Release also undoes a partial install. Returns the interface index the
        /// routes use.
        /// </summary>
        internal int Install(Guid adapterId, int interfaceIndex)
        {
            ulong luid;
            Check(ConvertInterfaceGuidToLuid(ref adapterId, out luid));
            foreach (RouteRow prefix in prefixes) {
                RouteRow row = new RouteRow();
                InitializeIpForwardEntry(ref row);
                row.InterfaceLuid = luid; row.InterfaceIndex = (uint)interfaceIndex;
                row.DestinationFamily = InterNetwork; row.DestinationAddress = prefix.DestinationAddress;
                row.DestinationPrefixLength = prefix.DestinationPrefixLength;
                row.NextHopFamily = InterNetwork; row.Metric = 0;
                Check(CreateIpForwardEntry2(ref row));
                installed.Add(row);
            }
            return interfaceIndex;
        }

        /// <summary>
        /// Deletes the installed rows newest first. The rows go with the adapter, so one already
        /// gone (ERROR_FILE_NOT_FOUND or ERROR_NOT_FOUND) counts as released. On any other error
        /// the rows not yet deleted stay recorded for the next attempt.
        /// </summary>
        internal void Release()
        {
            for (int index = installed.Count - 1; index >= 0; index--) {
                RouteRow row = installed[index];
                int result = DeleteIpForwardEntry2(ref row);
                if (result != 0 && result != 2 && result != 1168) throw new Win32Exception(result);
                installed.RemoveAt(index);
            }
        }

        static void Check(int result) { if (result != 0) throw new Win32Exception(result); }
    }
}
