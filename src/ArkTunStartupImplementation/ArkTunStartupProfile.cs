using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ArkTunStartupImplementation
{
    internal static class ArkTunStartupProfile
    {
        /// <summary>
        /// Returns the text the core starts with and, when the configuration asks for coexistence,
        /// the routes Host installs itself. Coexistence is a tun inbound with "auto_route": false
        /// and a non-empty "route_address" (or "inet4_route_address"): the core then leaves the
        /// routing table alone, so another tunnel keeps its routes, and only the listed prefixes
        /// are routed into this adapter. The core ignores route addresses without auto_route, so
        /// the configuration goes to it unchanged and holds nothing in native memory; stateDir
        /// and nativeAllocations are left as they are.
        /// </summary>
        internal static string Prepare(string safeConfiguration, string stateDir,
            List<IntPtr> nativeAllocations, out CoexistenceRoutes routes)
        {
            routes = null;
            var root = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 }
                .DeserializeObject(safeConfiguration) as Dictionary<string, object>;
            object inbounds;
            if (root == null || !root.TryGetValue("inbounds", out inbounds) || !(inbounds is object[]))
                return safeConfiguration;
            foreach (object item in (object[])inbounds) {
                var inbound = item as Dictionary<string, object>;
                object type, autoRoute, prefixes;
                if (inbound == null || !inbound.TryGetValue("type", out type) || !"tun".Equals(type) ||
                    !inbound.TryGetValue("auto_route", out autoRoute) || !false.Equals(autoRoute) ||
                    (!inbound.TryGetValue("route_address", out prefixes) &&
                     !inbound.TryGetValue("inet4_route_address", out prefixes)))
                    continue;
                // A single prefix may be written as a plain string.
                var list = prefixes is string ? new object[] { prefixes } : prefixes as object[];
                if (list != null && list.Length == 0) continue;
                routes = new CoexistenceRoutes(list);
                break;
            }
            return safeConfiguration;
        }
    }
}
