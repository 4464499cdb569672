/*
 * Finds, inspects and tears down this program's own TUN adapters, and temporarily disables other
 * tunnel adapters that hold capture routes, all through WMI queries on MSFT_NetAdapter,
 * MSFT_NetIPAddress and MSFT_NetRoute. Targets sorts adapters by description, alias, trusted GUIDs
 * and the /30 addresses the program assigns, and IsRunning, Capture, Inspect and Repair build on
 * its result. ResetVerifiedAdapter disables one adapter only after rechecking its identity and
 * that it carries no capture routes. DisableConflicts disables foreign adapters one at a time and
 * records each in a DisabledAdapter before the change, rolling all of them back through
 * RestoreDisabled on a failure. RestoreConflictJournalFile replays that rollback from a saved JSON
 * journal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class ArkTunNativeAdapters
{
    /// <summary>
    /// All queries run in this namespace, which holds the MSFT_Net classes used below.
    /// </summary>
    private const string Scope = "root\\StandardCimv2";
    /// <summary>
    /// Used through Matches, so it ignores case; it accepts the current branded description,
    /// optionally followed by an instance suffix such as " #2".
    /// </summary>
    private const string CurrentBrandDescription = "^speed-melvania-tun Tunnel(?: #\\d+)?$";
    /// <summary>
    /// Descriptions that still count as this program's own; the unanchored alternatives match
    /// anywhere in the description.
    /// </summary>
    private const string LegacyOwnDescription = "Wintun|sing-box|singbox|arknet|Xray Tunnel|^Melvania-tun Tunnel(?: #\\d+)?$";
    private const string SharedDescription = "^speed-tun Tunnel(?: #\\d+)?$";
    private const string SharedAlias = "speed-tun";
    private const string BrandTunAlias = "speed-melvania-tun";
    private const string BrandedAlias = "Melvania-tun";
    /// <summary>
    /// Addresses the program puts on its adapters; each one counts as ownership only with prefix
    /// length 30.
    /// </summary>
    private const string BrandIpv4 = "172.19.112.1";
    private const string LegacyIpv4 = "172.19.0.1";
    /// <summary>
    /// Keywords that mark a tunnel or VPN candidate in DisableConflicts when its interface type is
    /// not 131; matched unanchored and ignoring case, with \b limiting tap and tun to whole words.
    /// </summary>
    private const string ConflictDescription = "wintun|wireguard|tunnel|\\btap\\b|\\btun\\b|vpn|clash|mihomo|sing[- ]?box|stun|surge|tailscale|zerotier|outline|hysteria|nekoray|v2ray";

    /// <summary>
    /// Runs a WQL SELECT of all properties, appending the optional WHERE clause in filter, and
    /// copies the rows into a list so the searcher and collection can be disposed; the caller owns
    /// each returned row and must dispose it.
    /// </summary>
    private static List<ManagementObject> Query(string name, string filter = "")
    {
        List<ManagementObject> rows = new List<ManagementObject>();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM " + name + filter))
        using (ManagementObjectCollection items = searcher.Get())
            foreach (ManagementObject item in items) rows.Add(item);
        return rows;
    }

    /// <summary>
    /// A missing or null property becomes an empty string, so callers can compare and parse without
    /// null checks.
    /// </summary>
    private static string Value(ManagementObject row, string name)
    {
        object value = row[name];
        return value == null ? "" : value.ToString();
    }

    /// <summary>
    /// Returns 0 when the property is missing or not an unsigned integer, so 0 also means unknown;
    /// Observe and CaptureRoutes treat a 0 index or status that way.
    /// </summary>
    private static uint Number(ManagementObject row, string name)
    {
        uint value;
        return uint.TryParse(Value(row, name), out value) ? value : 0;
    }

    /// <summary>
    /// Shared when either the description matches the shared pattern or the alias equals the shared
    /// alias ignoring case; the current-brand and legacy checks exclude such adapters first.
    /// </summary>
    private static bool IsSharedTun(ManagementObject row)
    {
        return Matches(Value(row, "InterfaceDescription"), SharedDescription)
            || string.Equals(Value(row, "Name"), SharedAlias, StringComparison.OrdinalIgnoreCase);
    }

    private static void DisposeRows(List<ManagementObject> rows)
    {
        foreach (ManagementObject row in rows) row.Dispose();
    }

    /// <summary>
    /// Builds the list of adapters this program may act on. knownIds holds trusted GUID strings,
    /// and unparsable ones are ignored. It first collects the interface indexes holding BrandIpv4
    /// or LegacyIpv4 with prefix 30, then classifies each MSFT_NetAdapter row. Matched rows keep
    /// their live ManagementObject, which the caller must dispose; all other rows are disposed
    /// here.
    /// </summary>
    private static List<Adapter> Targets(string[] knownIds, bool running)
    {
        HashSet<Guid> trusted = new HashSet<Guid>();
        foreach (string id in knownIds)
        {
            Guid guid;
            if (Guid.TryParse(id, out guid)) trusted.Add(guid);
        }
        HashSet<uint> brandOwnedIndexes = new HashSet<uint>();
        HashSet<uint> legacyOwnedIndexes = new HashSet<uint>();
        List<ManagementObject> addresses = Query("MSFT_NetIPAddress", "");
        try
        {
            foreach (ManagementObject address in addresses)
            {
                // Only /30 assignments count; the same address with another prefix length is not
                // treated as this program's.
                if (Number(address, "PrefixLength") != 30) continue;
                string value = Value(address, "IPAddress");
                if (value == BrandIpv4) brandOwnedIndexes.Add(Number(address, "InterfaceIndex"));
                if (value == LegacyIpv4) legacyOwnedIndexes.Add(Number(address, "InterfaceIndex"));
            }
        }
        finally { DisposeRows(addresses); }
        List<Adapter> targets = new List<Adapter>();
        foreach (ManagementObject row in Query("MSFT_NetAdapter", ""))
        {
            string id = Value(row, "InterfaceGuid");
            uint index = Number(row, "InterfaceIndex");
            Guid guid;
            string alias = Value(row, "Name");
            string desc = Value(row, "InterfaceDescription");
            bool shared = IsSharedTun(row);
            // Current brand means the description matches the branded pattern or the alias equals
            // the branded alias, unless the adapter is shared.
            bool current = !shared
                && (Matches(desc, CurrentBrandDescription)
                    || (BrandTunAlias.Length > 0
                        && string.Equals(alias, BrandTunAlias, StringComparison.OrdinalIgnoreCase)));
            // Legacy adapters are recognised by description only, and only when they are neither
            // shared nor current.
            bool ownedAlias = !shared && !current && Matches(desc, LegacyOwnDescription);
            bool up = Number(row, "InterfaceOperationalStatus") == 1;
            // In running mode trusted GUIDs are ignored, so IsRunning relies on addresses alone.
            bool known = !running
                && Guid.TryParse(id, out guid)
                && trusted.Contains(guid);
            bool exactAddress = brandOwnedIndexes.Contains(index);
            bool legacyAddress = legacyOwnedIndexes.Contains(index);
            bool hasOwn = current ? exactAddress : (shared ? legacyAddress : exactAddress || legacyAddress);
            // Shared adapters match by trusted GUID, or while running by the legacy address.
            // Current ones match by the branded address or a trusted GUID. Legacy ones need their
            // description plus an address or a trusted GUID.
            bool fixedMatch = shared
                ? known || (running && legacyAddress)
                : current
                    ? exactAddress || known
                    : ownedAlias && (exactAddress || legacyAddress || known);
            // In running mode an adapter must also be operationally up (status 1) to be reported.
            if (fixedMatch
                && (!running || up))
            {
                targets.Add(new Adapter { Id = id, Index = index, Up = up, Shared = shared, HasOwnAddress = hasOwn, Instance = row });
            }
            else row.Dispose();
        }
        return targets;
    }

    /// <summary>
    /// True when any owned adapter is up and holds its matching address; no GUIDs are passed, so
    /// trusted IDs play no part.
    /// </summary>
    public static bool IsRunning()
    {
        List<Adapter> rows = Targets(new string[0], true);
        try { return rows.Count > 0; }
        finally { foreach (Adapter target in rows) target.Instance.Dispose(); }
    }

    /// <summary>
    /// Returns, under key "ids", the GUID strings of all adapters Targets matches for these trusted
    /// ids; a null array is treated as empty.
    /// </summary>
    public static Dictionary<string, object> Capture(string[] ids)
    {
        List<Adapter> rows = Targets(ids ?? new string[0], false);
        List<string> values = new List<string>();
        try { foreach (Adapter target in rows) values.Add(target.Id); }
        finally { foreach (Adapter target in rows) target.Instance.Dispose(); }
        return new Dictionary<string, object> { { "ids", values.ToArray() } };
    }

    public static Dictionary<string, object> Inspect(string[] ids)
    {
        List<Adapter> adapters = Targets(ids ?? new string[0], false);
        HashSet<uint> indexes = new HashSet<uint>();
        List<string> values = new List<string>();
        bool residue = false;
        foreach (Adapter adapter in adapters)
        {
            indexes.Add(adapter.Index);
            values.Add(adapter.Id);
            if (adapter.HasOwnAddress) residue = true;
            // Only Index and Id are needed afterwards, so each WMI object is released right away.
            adapter.Instance.Dispose();
        }
        List<ManagementObject> routes = Query("MSFT_NetRoute", "");
        try
        {
            foreach (ManagementObject route in routes)
            {
                string destination = Value(route, "DestinationPrefix");
                // AddressFamily 2 is IPv4; IPv6 routes never count as residue here.
                if (indexes.Contains(Number(route, "InterfaceIndex"))
                    && Number(route, "AddressFamily") == 2
                    && destination != "224.0.0.0/4"
                    && destination != "255.255.255.255/32")
                    residue = true;
            }
        }
        finally { DisposeRows(routes); }
        return new Dictionary<string, object> { { "ids", values.ToArray() }, { "hasResidue", residue } };
    }

    /// <summary>
    /// Cleans up matched adapters by removing every IPv4 route on each index and the branded or
    /// legacy /30 address, then disabling the adapter. Before any change it returns false if an
    /// adapter that must be kept is still up with an active route: all adapters when
    /// preserveActiveRoute is set, otherwise only shared ones. HasActiveResidueRoute may also throw
    /// if an adapter's identity changed.
    /// </summary>
    public static bool Repair(string[] ids, bool preserveActiveRoute)
    {
        List<Adapter> adapters = Targets(ids ?? new string[0], false);
        List<ManagementObject> routes = null;
        List<ManagementObject> addresses = null;
        try
        {
            foreach (Adapter adapter in adapters)
                if ((preserveActiveRoute || adapter.Shared) && HasActiveResidueRoute(adapter)) return false;
            // Routes and addresses are read once and matched to each adapter by index. Failed
            // deletes or disables are ignored so the remaining steps still run, and the method
            // then returns true.
            routes = Query("MSFT_NetRoute", "");
            addresses = Query("MSFT_NetIPAddress", "");
            foreach (Adapter adapter in adapters)
            {
                foreach (ManagementObject route in routes)
                    if (Number(route, "InterfaceIndex") == adapter.Index && Number(route, "AddressFamily") == 2)
                        try { route.Delete(); } catch { }
                foreach (ManagementObject address in addresses)
                {
                    if (Number(address, "InterfaceIndex") != adapter.Index) continue;
                    if ((Value(address, "IPAddress") == BrandIpv4
                        || Value(address, "IPAddress") == LegacyIpv4)
                        && Number(address, "PrefixLength") == 30)
                        try { address.Delete(); } catch { }
                }
                // Disable is called without checking its return value.
                try { adapter.Instance.InvokeMethod("Disable", null); } catch { }
            }
            return true;
        }
        finally
        {
            // The lists may still be null when the early return above fires before the queries.
            if (routes != null) DisposeRows(routes);
            if (addresses != null) DisposeRows(addresses);
            foreach (Adapter adapter in adapters) adapter.Instance.Dispose();
        }
    }

    /// <summary>
    /// Matches only when the GUID and the nonzero index both agree, the adapter is virtual and not
    /// shared, and alias and description name the same brand. For example, alias "Melvania-tun"
    /// with description "Melvania-tun Tunnel #2" matches, while that alias with the current brand's
    /// description does not.
    /// </summary>
    internal static bool MatchesResetAdapter(
        Guid expected,
        uint index,
        string id,
        uint actualIndex,
        string alias,
        string description,
        bool isVirtual,
        bool shared)
    {
        Guid actualId;
        if (!isVirtual || shared || index == 0 || index != actualIndex
            || expected == Guid.Empty || !Guid.TryParse(id, out actualId)
            || expected != actualId)
            return false;
        // Both brand checks compare the alias exactly and anchor the description with \A and \z
        // around the escaped alias, so any extra text before or after the suffix fails.
        bool currentBrand = BrandTunAlias.Length > 4
            && string.Equals(alias, BrandTunAlias, StringComparison.OrdinalIgnoreCase)
            && Matches(description, "\\A" + Regex.Escape(BrandTunAlias) + " Tunnel(?: #\\d+)?\\z");
        bool branded = BrandedAlias.Length > 4
            && string.Equals(alias, BrandedAlias, StringComparison.OrdinalIgnoreCase)
            && Matches(description, "\\A" + Regex.Escape(BrandedAlias) + " Tunnel(?: #\\d+)?\\z");
        return currentBrand || branded;
    }

    /// <summary>
    /// Reads the live GUID, index, alias, description, virtual flag and shared flag from the row
    /// and applies the check above.
    /// </summary>
    private static bool MatchesResetAdapter(ManagementObject row, Guid id, uint index)
    {
        return MatchesResetAdapter(id, index, Value(row, "InterfaceGuid"),
            Number(row, "InterfaceIndex"), Value(row, "Name"),
            Value(row, "InterfaceDescription"), IsVirtual(row), IsSharedTun(row));
    }

    /// <summary>
    /// Returns a status word for one adapter: "released" when it is gone or has none of this
    /// program's /30 addresses, "shared" or "unconfirmed" when it must not be touched, "active"
    /// when it still carries capture routes or stays enabled, and "disabled" once admin-down is
    /// confirmed. The id must be a hyphenated, nonempty GUID and the index nonzero, or IOException
    /// is thrown.
    /// </summary>
    public static string ResetVerifiedAdapter(string id, uint index)
    {
        Guid guid;
        if (!Guid.TryParseExact(id, "D", out guid) || guid == Guid.Empty || index == 0)
            throw new IOException("TUN_INVALID_ADAPTER_IDENTITY");
        using (ManagementObject first = FindAdapter(guid))
        {
            if (first == null) return "released";
            if (IsSharedTun(first)) return "shared";
            if (!MatchesResetAdapter(first, guid, index)) return "unconfirmed";
            bool ownAddress;
            // Capture routes count only for families with a usable address; this call also sets
            // ownAddress.
            if (CaptureRoutes(first, out ownAddress, true).Count > 0) return "active";
            if (!ownAddress) return "released";
            // Refreshes the row and checks its routes again, throwing IOException if the GUID or
            // index no longer match the request.
            if (HasActiveResidueRoute(new Adapter { Instance = first, Index = index, Id = id })) return "active";
            // Identity is checked again right before the disable, because the refresh above
            // reloaded the row.
            if (!MatchesResetAdapter(first, guid, index)) return "unconfirmed";
            // Admin status 2 means already disabled, so Disable is called only otherwise; a
            // nonzero return code throws.
            if (Number(first, "InterfaceAdminStatus") != 2
                && ChangeAdminState(first, "Disable") != 0)
                throw new IOException("TUN_ADAPTER_DISABLE_FAILED");
        }
        // A fresh lookup confirms the result instead of trusting the old object; any admin status
        // other than 2 is reported as active.
        using (ManagementObject second = FindAdapter(guid))
        {
            if (second == null) return "released";
            if (!MatchesResetAdapter(second, guid, index)) return "unconfirmed";
            return Number(second, "InterfaceAdminStatus") == 2 ? "disabled" : "active";
        }
    }

    /// <summary>
    /// All pattern checks ignore case and culture; a pattern without anchors matches anywhere in
    /// the value.
    /// </summary>
    private static bool Matches(string value, string pattern)
    {
        return Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Scans all adapters and keeps the first whose InterfaceGuid equals id, disposing the rest;
    /// returns null when none match. The caller owns the returned object.
    /// </summary>
    private static ManagementObject FindAdapter(Guid id)
    {
        List<ManagementObject> rows = Query("MSFT_NetAdapter", "");
        ManagementObject found = null;
        foreach (ManagementObject row in rows)
        {
            Guid actual;
            if (found == null && Guid.TryParse(Value(row, "InterfaceGuid"), out actual) && actual == id)
                found = row;
            else row.Dispose();
        }
        return found;
    }

    /// <summary>
    /// Virtual only when HardwareInterface is present as a boolean and false; a missing value
    /// counts as not virtual.
    /// </summary>
    private static bool IsVirtual(ManagementObject row)
    {
        return row["HardwareInterface"] is bool && !(bool)row["HardwareInterface"];
    }

    private static bool HasUsableAddress(string value, uint family)
    {
        IPAddress ip;
        if (!IPAddress.TryParse(value, out ip) || IPAddress.IsLoopback(ip)) return false;
        byte[] bytes = ip.GetAddressBytes();
        if (family == 2 && ip.AddressFamily == AddressFamily.InterNetwork)
            return !ip.Equals(IPAddress.Any) && bytes[0] < 224 && (bytes[0] != 169 || bytes[1] != 254);
        if (family == 23 && ip.AddressFamily == AddressFamily.InterNetworkV6)
            return !ip.Equals(IPAddress.IPv6Any) && !ip.IsIPv6LinkLocal && bytes[0] != 255;
        return false;
    }

    /// <summary>
    /// A capture route covers the whole table: the IPv4 default route or either /1 half, or for
    /// IPv6 the default, either /1 half or 2000::/3. Destinations must already be lowercase.
    /// </summary>
    private static bool IsCaptureRoute(uint family, string destination)
    {
        return family == 2
            ? destination == "0.0.0.0/0" || destination == "0.0.0.0/1" || destination == "128.0.0.0/1"
            : family == 23 && (destination == "::/0" || destination == "::/1" || destination == "8000::/1" || destination == "2000::/3");
    }

    /// <summary>
    /// Refreshes the adapter with Get and throws IOException TUN_RESIDUE_CHANGED if it is no longer
    /// virtual or its GUID or index differ from the target. The result is true when it is
    /// operationally up and either shared or holding a capture route, so a shared adapter counts as
    /// active whenever it is up.
    /// </summary>
    private static bool HasActiveResidueRoute(Adapter target)
    {
        ManagementObject adapter = target.Instance;
        adapter.Get();
        Guid id;
        Guid actual;
        if (!IsVirtual(adapter) || !Guid.TryParse(target.Id, out id)
            || !Guid.TryParse(Value(adapter, "InterfaceGuid"), out actual)
            || id != actual || Number(adapter, "InterfaceIndex") != target.Index)
            throw new IOException("TUN_RESIDUE_CHANGED");
        bool ownAddress;
        return Number(adapter, "InterfaceOperationalStatus") == 1
            && (target.Shared || CaptureRoutes(adapter, out ownAddress, false).Count > 0);
    }

    /// <summary>
    /// Collects capture-route destinations from the active store (Store = 1) for the adapter's
    /// index; an index of 0 returns an empty set. With requireUsableAddress, a route counts only
    /// for a family that has a usable address, and own becomes true when a non-shared adapter with
    /// a matching description holds BrandIpv4 or LegacyIpv4 with prefix 30. Without it, addresses
    /// are not read and own stays false.
    /// </summary>
    private static HashSet<string> CaptureRoutes(ManagementObject adapter, out bool own,
        bool requireUsableAddress = true)
    {
        uint index = Number(adapter, "InterfaceIndex");
        HashSet<string> result = new HashSet<string>();
        own = false;
        if (index == 0) return result;
        string filter = " WHERE InterfaceIndex = "
            + index.ToString(CultureInfo.InvariantCulture)
            + " AND Store = 1";
        HashSet<uint> families = new HashSet<uint>();
        if (requireUsableAddress)
        {
            List<ManagementObject> addresses = Query("MSFT_NetIPAddress", filter);
            try
            {
                foreach (ManagementObject address in addresses)
                {
                    string ip = Value(address, "IPAddress");
                    uint family = Number(address, "AddressFamily");
                    if (HasUsableAddress(ip, family)) families.Add(family);
                    string desc = Value(adapter, "InterfaceDescription");
                    // BrandIpv4 counts for current or legacy descriptions, LegacyIpv4 only for
                    // legacy ones.
                    if (Number(address, "PrefixLength") == 30
                        && !IsSharedTun(adapter)
                        && ((ip == BrandIpv4
                            && (Matches(desc, CurrentBrandDescription)
                                || Matches(desc, LegacyOwnDescription)))
                            || (ip == LegacyIpv4 && Matches(desc, LegacyOwnDescription))))
                        own = true;
                }
            }
            finally { DisposeRows(addresses); }
            // When no family has a usable address the routes cannot carry traffic, so none are
            // reported.
            if (families.Count == 0) return result;
        }
        List<ManagementObject> routes = Query("MSFT_NetRoute", filter);
        try
        {
            foreach (ManagementObject route in routes)
            {
                uint family = Number(route, "AddressFamily");
                // Lowercased so IPv6 prefixes compare equal to the lowercase constants in
                // IsCaptureRoute.
                string destination = Value(route, "DestinationPrefix").ToLowerInvariant();
                if ((!requireUsableAddress || families.Contains(family)) && IsCaptureRoute(family, destination)) result.Add(destination);
            }
        }
        finally { DisposeRows(routes); }
        return result;
    }

    /// <summary>
    /// Invokes Enable or Disable and returns the method's ReturnValue, where 0 is success; a
    /// missing result throws IOException instead of passing as success.
    /// </summary>
    private static uint ChangeAdminState(ManagementObject row, string method)
    {
        using (ManagementBaseObject result = row.InvokeMethod(method, null, null))
        {
            if (result == null || result["ReturnValue"] == null)
                throw new IOException("TUN_ADAPTER_RESULT_MISSING");
            return Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Polls every 100 ms until the adapter is found with matching identity and admin status 2.
    /// When requireAdminDown is false, a vanished adapter or an operational status above 1 also
    /// counts. The deadline is the earlier of expires and 1.5 s from now, and the do-while makes at
    /// least one check even if that time has already passed.
    /// </summary>
    private static bool ConfirmDisabled(DisabledAdapter target, long expires, bool requireAdminDown)
    {
        long deadline = Math.Min(expires, NowMilliseconds() + 1500L);
        do
        {
            using (ManagementObject adapter = FindAdapter(target.Id))
            {
                if (target.MatchesIdentity(adapter)
                    && Number(adapter, "InterfaceAdminStatus") == 2)
                    return true;
                if (!requireAdminDown && (adapter == null || Number(adapter, "InterfaceOperationalStatus") > 1))
                    return true;
            }
            if (NowMilliseconds() >= deadline) break;
            Thread.Sleep(100);
        } while (NowMilliseconds() < deadline);
        return false;
    }

    /// <summary>
    /// Tries for up to 8 seconds to bring each adapter in changed back up with its recorded capture
    /// routes, sleeping up to 100 ms between passes. Returns true only when every adapter was
    /// restored and none had changed identity. When states is given, each entry receives the last
    /// values observed for its adapter and a final Result.
    /// </summary>
    public static bool RestoreDisabled(
        List<DisabledAdapter> changed,
        Action<string> diagnostic = null,
        List<RollbackAdapterState> states = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        bool identity = true;
        List<DisabledAdapter> pending = new List<DisabledAdapter>(changed);
        Dictionary<Guid, ConflictEnableRetry> retries =
            new Dictionary<Guid, ConflictEnableRetry>();
        Dictionary<Guid, string> failures =
            new Dictionary<Guid, string>();
        // One retry tracker per GUID; entries with the same GUID share a tracker and a failure
        // slot.
        foreach (DisabledAdapter target in changed) retries[target.Id] = new ConflictEnableRetry();
        while (pending.Count > 0)
        {
            // Walks backwards so RemoveAt leaves the indexes still to visit unchanged.
            for (int index = pending.Count - 1; index >= 0; index--)
            {
                DisabledAdapter target = pending[index];
                // The state is found by reference to the same DisabledAdapter, not by GUID.
                RollbackAdapterState state = states == null
                    ? null
                    : states.Find(delegate (RollbackAdapterState value)
                        { return object.ReferenceEquals(value.Target, target); });
                if (state != null) state.BeginInspection();
                // Preset so that an exception swallowed below leaves this reason in place.
                failures[target.Id] = "inspection-failed";
                try
                {
                    using (ManagementObject adapter = FindAdapter(target.Id))
                    {
                        if (adapter == null)
                        {
                            // A missing adapter stays pending and is looked up again on later
                            // passes until time runs out.
                            failures[target.Id] = "adapter-not-found";
                            continue;
                        }
                        if (!target.MatchesIdentity(adapter))
                        {
                            // Another adapter now holds this GUID, so it leaves pending and the
                            // overall result becomes false.
                            failures[target.Id] = "identity-mismatch";
                            identity = false;
                            pending.RemoveAt(index);
                            continue;
                        }
                        uint admin = Number(adapter, "InterfaceAdminStatus");
                        if (state != null) state.Observe(adapter, admin);
                        ConflictEnableRetry retry = retries[target.Id];
                        // While admin-down within the 8 s window, Enable is attempted as
                        // ConflictEnableRetry allows (three times, 250 ms apart); a later pass
                        // checks whether it took effect.
                        if (admin == 2)
                        {
                            failures[target.Id] = "admin-down";
                            if (clock.ElapsedMilliseconds < 8000)
                                retry.TryEnable(clock.ElapsedMilliseconds,
                                    delegate { return ChangeAdminState(adapter, "Enable"); });
                        }
                        else if (admin == 1)
                        {
                            // Once admin is up no further Enable calls are made; the adapter is
                            // done only when RestoreFailure finds identity, status and all
                            // recorded routes back.
                            retry.Settled = true;
                            string failure = target.RestoreFailure(adapter, state);
                            if (failure == null)
                            {
                                failures.Remove(target.Id);
                                pending.RemoveAt(index);
                            }
                            else failures[target.Id] = failure;
                        }
                        else failures[target.Id] = "admin-not-up";
                    }
                }
                catch { }
            }
            long remaining = 8000 - clock.ElapsedMilliseconds;
            if (pending.Count == 0 || remaining <= 0) break;
            Thread.Sleep((int)Math.Min(100, remaining));
        }
        // Each distinct failure reason is reported once, not once per adapter.
        if (diagnostic != null && failures.Count > 0)
            foreach (string reason in new HashSet<string>(failures.Values))
                diagnostic("conflict-tun:restore-unconfirmed reason=" + reason);
        if (states != null)
            foreach (RollbackAdapterState state in states)
            {
                string failure;
                // Adapters with no recorded failure are marked restored.
                state.Result = failures.TryGetValue(state.Target.Id, out failure) ? failure : "restored";
            }
        return identity && pending.Count == 0;
    }

    /// <summary>
    /// Replays a rollback from the JSON journal of disabled adapters. An empty path or a missing
    /// file returns true. The file is checked for reparse points, limited to 262144 bytes and
    /// decoded as strict UTF-8, so invalid bytes throw instead of being replaced. A document that
    /// is not an object or breaks the schema gets a diagnostic and false.
    /// </summary>
    public static bool RestoreConflictJournalFile(string path, Action<string> diagnostic = null)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;
        ArkTunNativeSecurity.AssertNoReparse(path);
        Dictionary<string, object> value;
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (stream.Length > 262144)
            {
                if (diagnostic != null) diagnostic.Invoke("conflict-tun:fresh-reset-journal-invalid reason=size-exceeded");
                return false;
            }
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                value = serializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
        }
        if (value == null)
        {
            if (diagnostic != null) diagnostic.Invoke("conflict-tun:fresh-reset-journal-invalid reason=not-object");
            return false;
        }
        object tokenValue;
        object adaptersValue;
        // The journal needs a token that parses as a nonempty GUID in 32-digit N format and an
        // adapters array of 1 to 16 entries.
        object[] adapters = value.TryGetValue("adapters", out adaptersValue) ? adaptersValue as object[] : null;
        Guid token;
        if (!value.TryGetValue("token", out tokenValue) || !(tokenValue is string)
            || !Guid.TryParseExact((string)tokenValue, "N", out token) || token == Guid.Empty
            || adapters == null || adapters.Length == 0 || adapters.Length > 16)
        {
            if (diagnostic != null) diagnostic.Invoke("conflict-tun:fresh-reset-journal-invalid reason=invalid-schema");
            return false;
        }
        List<DisabledAdapter> changed = new List<DisabledAdapter>();
        try
        {
            // One malformed entry rejects the whole journal, including a missing key that makes
            // the indexer in FromJournal throw; the exception message becomes the reason.
            foreach (object item in adapters)
            {
                Dictionary<string, object> adapter = item as Dictionary<string, object>;
                if (adapter == null) throw new IOException("CONFLICT_JOURNAL_INVALID");
                changed.Add(DisabledAdapter.FromJournal(adapter));
            }
        }
        catch (Exception ex)
        {
            if (diagnostic != null) diagnostic.Invoke("conflict-tun:fresh-reset-journal-invalid reason=" + ex.Message);
            return false;
        }
        List<RollbackAdapterState> states = new List<RollbackAdapterState>();
        foreach (DisabledAdapter target in changed) states.Add(new RollbackAdapterState(target));
        bool restored = RestoreDisabled(changed, diagnostic, states);
        bool adaptersConfirmed = true;
        foreach (RollbackAdapterState state in states)
        {
            // An adapter counts as confirmed when it is admin up and ended restored, operationally
            // not up or with routes missing; so the replay succeeds once every adapter is enabled
            // again, even before its routes return.
            bool confirmed = state.AdminStatus == 1
                && (state.Result == "restored"
                    || state.Result == "oper-not-up"
                    || state.Result == "address-or-routes-missing");
            if (diagnostic != null)
                diagnostic.Invoke("conflict-tun:fresh-reset-adapter id=" + state.Target.Id.ToString("D")
                    + " description=\"" + state.Target.Description + "\""
                    + " index=" + (state.InterfaceIndex.HasValue ? state.InterfaceIndex.Value.ToString(CultureInfo.InvariantCulture) : "none")
                    + " admin=" + (state.AdminStatus.HasValue ? state.AdminStatus.Value.ToString(CultureInfo.InvariantCulture) : "none")
                    + " oper=" + (state.OperStatus.HasValue ? state.OperStatus.Value.ToString(CultureInfo.InvariantCulture) : "none")
                    + " result=" + state.Result);
            if (!confirmed) adaptersConfirmed = false;
        }
        // True when RestoreDisabled fully succeeded or every adapter at least came back admin up.
        return restored || adaptersConfirmed;
    }

    /// <summary>
    /// Treats the Win32, WMI and HRESULT forms of access denied as one case.
    /// </summary>
    private static bool AccessDenied(uint code)
    {
        return code == 5u || code == 0x80041003u || code == 0x80070005u;
    }

    private static long NowMilliseconds()
    {
        // Subtracts the tick count of the Unix epoch and divides by 10000 ticks per millisecond,
        // giving Unix milliseconds in UTC.
        return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
    }

    /// <summary>
    /// Disables up to 16 foreign tunnel adapters that now carry capture routes. expires is an
    /// absolute deadline in Unix milliseconds between now and 15 s ahead. Adapters that are gone,
    /// not up or without capture routes are skipped. Each one is added to changed and passed to
    /// beforeDisable before Disable runs, so a journal can hold it. The first failure rolls back
    /// everything changed so far and returns "ERROR|CONFLICT_TUN|reason|guid|code"; otherwise "OK".
    /// </summary>
    public static string DisableConflicts(string[] values, long expires, bool requireAdminDown,
        out List<DisabledAdapter> changed, Action<List<DisabledAdapter>> beforeDisable = null)
    {
        changed = new List<DisabledAdapter>();
        List<Guid> ids = new List<Guid>();
        HashSet<Guid> seen = new HashSet<Guid>();
        long now = NowMilliseconds();
        if (expires < now || expires > now + 15000)
            return "ERROR|CONFLICT_TUN|timeout||";
        if (values.Length == 0 || values.Length > 16)
            return "ERROR|CONFLICT_TUN|invalidTarget||";
        foreach (string raw in values)
        {
            Guid id;
            if (!Guid.TryParseExact(raw, "D", out id) || id == Guid.Empty)
                return "ERROR|CONFLICT_TUN|invalidTarget||";
            // Repeated GUIDs are handled once, keeping first-seen order.
            if (seen.Add(id)) ids.Add(id);
        }
        foreach (Guid id in ids)
        {
            // The reason left in place when an exception isn't matched below.
            string reason = "verificationFailed";
            uint nativeError = 0;
            try
            {
                using (ManagementObject adapter = FindAdapter(id))
                {
                    if (adapter == null || Number(adapter, "InterfaceOperationalStatus") != 1)
                        continue;
                    uint index = Number(adapter, "InterfaceIndex");
                    bool ownAddress;
                    // These routes become the set that RestoreFailure later expects back.
                    HashSet<string> routes = CaptureRoutes(adapter, out ownAddress);
                    if (routes.Count == 0) continue;
                    // Reloads the row; an adapter that vanished meanwhile is skipped, and any
                    // other error goes to the catches below.
                    try { adapter.Get(); }
                    catch (ManagementException ex)
                    {
                        if (ex.ErrorCode == ManagementStatus.NotFound) continue;
                        throw;
                    }
                    if (Number(adapter, "InterfaceOperationalStatus") != 1)
                        continue;
                    string description = Value(adapter, "InterfaceDescription");
                    Guid liveId;
                    // The reloaded adapter must still be the same virtual, enabled and up
                    // interface and must not hold this program's own address. Teredo, ISATAP and
                    // 6to4 interfaces are excluded, and otherwise it needs interface type 131 or a
                    // description matching ConflictDescription.
                    if (ownAddress
                        || Number(adapter, "InterfaceIndex") != index
                        || !Guid.TryParse(Value(adapter, "InterfaceGuid"), out liveId)
                        || liveId != id
			|| !IsVirtual(adapter)
			|| Number(adapter, "InterfaceAdminStatus") != 1
			|| Matches(description, "teredo|isatap|6to4")
			|| (Number(adapter, "InterfaceType") != 131
			    && !Matches(description, ConflictDescription)))
                    {
                        reason = "stateChanged";
                    }
                    else if (expires < NowMilliseconds())
                    {
                        reason = "timeout";
                    }
                    else
                    {
                        reason = "disableFailed";
                        // Recorded before the call, so an adapter whose Disable fails partway is
                        // still rolled back.
                        DisabledAdapter disabled = new DisabledAdapter(id, adapter, routes);
                        changed.Add(disabled);
                        if (beforeDisable != null) beforeDisable(changed);
                        nativeError = ChangeAdminState(adapter, "Disable");
                        if (nativeError == 0)
                        {
                            reason = "verificationFailed";
                            // Even a confirmed disable fails as timeout when expires passed in the
                            // meantime.
                            bool confirmed = ConfirmDisabled(disabled, expires, requireAdminDown);
                            if (expires < NowMilliseconds()) reason = "timeout";
                            else if (confirmed) continue;
                            else reason = "disableFailed";
                        }
                        else if (AccessDenied(nativeError)) reason = "accessDenied";
                    }
                }
            }
            catch (UnauthorizedAccessException) { reason = "accessDenied"; }
            catch (ManagementException ex)
            {
                // ErrorCode is a ManagementStatus enum; the int cast keeps its bit pattern for
                // comparison with the uint codes.
                nativeError = unchecked((uint)(int)ex.ErrorCode);
                if (AccessDenied(nativeError)) reason = "accessDenied";
            }
            catch (Win32Exception ex)
            {
                nativeError = unchecked((uint)ex.NativeErrorCode);
                if (AccessDenied(nativeError)) reason = "accessDenied";
            }
            catch { }
            // Reached only on failure: every adapter disabled so far, this one included, is
            // re-enabled, and the reason becomes rollbackFailed if that does not fully succeed.
            // Later ids are not processed.
            if (!RestoreDisabled(changed, null, null)) reason = "rollbackFailed";
            return "ERROR|CONFLICT_TUN|" + reason + "|" + id.ToString("D") + "|"
                + nativeError.ToString(CultureInfo.InvariantCulture);
        }
        // Every id was disabled and confirmed or skipped; changed lists the disabled ones for a
        // later restore.
        return "OK";
    }

    /// <summary>
    /// Result row from Targets; whoever receives the list disposes Instance.
    /// </summary>
    private sealed class Adapter
    {
        public string Id;
        public uint Index;
        public bool Up;
        public bool Shared;
        public bool HasOwnAddress;
        public ManagementObject Instance;
    }

    /// <summary>
    /// Identity record for an adapter that DisableConflicts disabled: GUID, description, WMI
    /// relative path and the capture-route destinations it had, all of which must return for a full
    /// restore. It round-trips through the conflict journal.
    /// </summary>
    public sealed class DisabledAdapter
    {
        public readonly Guid Id;
        private readonly string description;
        private readonly string instancePath;
        private readonly HashSet<string> routes;
        public string Description { get { return description; } }
        public int ExpectedRouteCount { get { return routes.Count; } }

        public DisabledAdapter(Guid id, ManagementObject adapter, HashSet<string> captureRoutes)
            : this(id, Value(adapter, "InterfaceDescription"), adapter.Path.RelativePath, captureRoutes) { }

        private DisabledAdapter(Guid id, string description, string instancePath, HashSet<string> captureRoutes)
        {
            Id = id;
            this.description = description;
            this.instancePath = instancePath;
            routes = captureRoutes;
        }

        /// <summary>
        /// Journal keys are id (hyphenated GUID), description, instance and routes.
        /// </summary>
        public Dictionary<string, object> ToJournal()
        {
            return new Dictionary<string, object> {
                { "id", Id.ToString("D") }, { "description", description }, { "instance", instancePath },
                { "routes", new List<string>(routes).ToArray() }
            };
        }

        /// <summary>
        /// Throws IOException CONFLICT_JOURNAL_INVALID for an empty GUID, an empty description or
        /// instance, more than 16 routes, or a null or empty route; duplicate routes collapse in
        /// the set.
        /// </summary>
        public static DisabledAdapter FromJournal(Dictionary<string, object> value)
        {
            Guid id;
            string description = value["description"] as string;
            string instance = value["instance"] as string;
            object[] routeValues = value["routes"] as object[];
            if (!Guid.TryParseExact(value["id"] as string, "D", out id) || id == Guid.Empty
                || string.IsNullOrEmpty(description) || string.IsNullOrEmpty(instance)
                || routeValues == null || routeValues.Length > 16)
                throw new IOException("CONFLICT_JOURNAL_INVALID");
            HashSet<string> captureRoutes = new HashSet<string>();
            foreach (object item in routeValues)
            {
                string route = item as string;
                if (string.IsNullOrEmpty(route)) throw new IOException("CONFLICT_JOURNAL_INVALID");
                captureRoutes.Add(route);
            }
            return new DisabledAdapter(id, description, instance, captureRoutes);
        }

        /// <summary>
        /// Needs a virtual adapter with the exact, case-sensitive description and the same WMI
        /// relative path ignoring case; the GUID lookup itself is left to FindAdapter.
        /// </summary>
        public bool MatchesIdentity(ManagementObject adapter)
        {
            return adapter != null && IsVirtual(adapter)
                && string.Equals(Value(adapter, "InterfaceDescription"), description, StringComparison.Ordinal)
                && string.Equals(adapter.Path.RelativePath, instancePath, StringComparison.OrdinalIgnoreCase);
        }

        public string RestoreFailure(ManagementObject adapter, RollbackAdapterState state)
        {
            if (!MatchesIdentity(adapter)) return "identity-mismatch";
            if (Number(adapter, "InterfaceAdminStatus") != 1) return "admin-not-up";
            if (Number(adapter, "InterfaceOperationalStatus") != 1) return "oper-not-up";
            bool ownAddress;
            // Live routes need a usable address, so a missing address also shows up as missing
            // routes.
            HashSet<string> live = CaptureRoutes(adapter, out ownAddress);
            if (state != null)
            {
                int matched = 0;
                foreach (string route in routes) if (live.Contains(route)) matched++;
                state.MatchedRouteCount = matched;
            }
            if (!routes.IsSubsetOf(live)) return "address-or-routes-missing";
            return null;
        }
    }

    /// <summary>
    /// Diagnostic snapshot of one adapter during RestoreDisabled; Result starts as not-inspected
    /// and RestoreDisabled sets the final value.
    /// </summary>
    public sealed class RollbackAdapterState
    {
        public readonly DisabledAdapter Target;
        public uint? InterfaceIndex;
        public uint? AdminStatus;
        public uint? OperStatus;
        public uint? MediaConnectState;
        public bool? MediaDisconnected;
        public int? MatchedRouteCount;
        public string Result = "not-inspected";

        public RollbackAdapterState(DisabledAdapter target) { Target = target; }

        /// <summary>
        /// Clears the observations at the start of each pass so values from an earlier pass don't
        /// mix with the current one; Result is kept.
        /// </summary>
        public void BeginInspection()
        {
            InterfaceIndex = null;
            AdminStatus = null;
            OperStatus = null;
            MediaConnectState = null;
            MediaDisconnected = null;
            MatchedRouteCount = null;
        }

        /// <summary>
        /// Stores only nonzero index and statuses, because Number returns 0 for missing values;
        /// read errors are ignored so the snapshot never stops the restore loop.
        /// </summary>
        public void Observe(ManagementObject adapter, uint admin)
        {
            if (admin != 0) AdminStatus = admin;
            try
            {
                uint index = Number(adapter, "InterfaceIndex");
                uint operationalStatus = Number(adapter, "InterfaceOperationalStatus");
                if (index != 0) InterfaceIndex = index;
                if (operationalStatus != 0) OperStatus = operationalStatus;
                uint mediaConnectState;
                if (uint.TryParse(Value(adapter, "MediaConnectState"), out mediaConnectState))
                    MediaConnectState = mediaConnectState;
                if (adapter["OperationalStatusDownMediaDisconnected"] is bool)
                    MediaDisconnected = (bool)adapter["OperationalStatusDownMediaDisconnected"];
            }
            catch { }
        }
    }

    /// <summary>
    /// Paces Enable calls for one adapter: at most three attempts, at least 250 ms apart, none
    /// after Settled is set.
    /// </summary>
    private sealed class ConflictEnableRetry
    {
        private const int maxAttempts = 3;
        private const int retryDelayMs = 250;
        private const uint errorNotReady = 0x00000015u;
        private const uint errorBusy = 0x000000AAu;
        private const uint errorNotFound = 0x00000490u;
        private const uint errorRetry = 0x000004D5u;
        private const uint wmiNotFound = 0x80041002u;

        private int attempts;
        private long retryAtMs;
        public bool Settled;

        public void TryEnable(long elapsedMs, Func<uint> enable)
        {
            if (Settled || attempts >= maxAttempts || elapsedMs < retryAtMs) return;
            attempts++;
            retryAtMs = elapsedMs + retryDelayMs;
            uint nativeError;
            try { nativeError = enable(); }
            catch (ManagementException ex) { nativeError = unchecked((uint)(int)ex.ErrorCode); }
            catch (Win32Exception ex) { nativeError = unchecked((uint)ex.NativeErrorCode); }
            catch { Settled = true; throw; }
            // An HRESULT that wraps a Win32 error is reduced to the Win32 code, so 0x80070015 is
            // compared as 0x15.
            if ((nativeError & 0xFFFF0000u) == 0x80070000u) nativeError &= 0xFFFFu;
            // Only the listed transient codes leave room for another attempt; success (0) or any
            // other code settles the tracker.
            Settled = nativeError != errorNotReady
                && nativeError != errorBusy
                && nativeError != errorNotFound
                && nativeError != errorRetry
                && nativeError != wmiNotFound;
        }
    }
}
