/*
 * Manages one Windows Firewall rule that lets the product executable accept inbound TCP on every
 * profile, using late-bound reflection calls on the HNetCfg COM policy objects. Ensure first
 * checks that the running assembly sits at the expected path and passes the reparse check, then
 * Apply leaves a matching rule alone, rejects a conflicting one or creates a new one. Remove
 * deletes the rule only when its application, description, direction, action and protocol all
 * match what Apply writes. Rules are found by a name built from the executable path, and every COM
 * object obtained is released in a finally block.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace ArkTunFirewallImplementation
{
    internal static class SystemStackFirewall
    {
        /// <summary>
        /// Values written to, and compared with, the rule's Protocol, Direction and Action
        /// properties; 6 is the IP protocol number for TCP.
        /// </summary>
        private const int Tcp = 6, Inbound = 1, Allow = 1;
        /// <summary>
        /// int.MaxValue has all 31 low bits set, so the rule covers every profile type.
        /// </summary>
        private const int AllProfiles = int.MaxValue;
        /// <summary>
        /// HRESULT raised by the Rules.Item lookup when no rule has the name; only this code is
        /// treated as "absent".
        /// </summary>
        private const int RuleNotFound = unchecked((int)0x80070002);
        /// <summary>
        /// Description that marks rules this code made, for example "ElbeTec TCP forwarding for the
        /// Windows TUN system stack".
        /// </summary>
        private static string Owner(string executable) { return Path.GetFileNameWithoutExtension(executable) + " TCP forwarding for the Windows TUN system stack"; }
        /// <summary>
        /// Fixed to ElbeTec.exe under ArkTunNativePaths.CodeDir; Ensure refuses to run unless the
        /// executing assembly is exactly this file.
        /// </summary>
        private static string Executable { get { return Path.Combine(ArkTunNativePaths.CodeDir, "ElbeTec.exe"); } }
        /// <summary>
        /// The path comparison ignores case, and the reparse assertion runs before any firewall
        /// call.
        /// </summary>
        internal static void Ensure() {
            var executable = Executable;
            if (!string.Equals(Assembly.GetExecutingAssembly().Location, executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TUN_FIREWALL_UNEXPECTED_EXECUTABLE");
            ArkTunNativeSecurity.AssertNoReparse(executable);
            Apply(executable, false);
        }
        internal static void Remove(string executable) { Apply(executable, true); }
        internal static bool OwnedRule(string executable, string application, string description) {
            return string.Equals(application, executable, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(description, Owner(executable), StringComparison.Ordinal);
        }
        private static void Apply(string executable, bool remove) {
            // The full path is part of the name, so installs at different locations get separate
            // rules.
            var ruleName = "sing-tun (" + executable + ")";
            object policy = null, rules = null, rule = null;
            try {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                rules = Invoke(policy, "Rules", BindingFlags.GetProperty);
                // Any lookup failure other than RuleNotFound propagates; on RuleNotFound, rule
                // stays null.
                try { rule = Invoke(rules, "Item", BindingFlags.InvokeMethod, ruleName); }
                catch (Exception error) { if (error.HResult != RuleNotFound) throw; }
                if (remove) {
                    // The name alone is not enough for removal; a rule with this name made by
                    // anything else is left in place without error.
                    if (rule != null && OwnedRule(executable, Get(rule, "ApplicationName") as string, Get(rule, "Description") as string) &&
                        Equals(Get(rule, "Direction"), Inbound) && Equals(Get(rule, "Action"), Allow) && Equals(Get(rule, "Protocol"), Tcp))
                        Invoke(rules, "Remove", BindingFlags.InvokeMethod, ruleName);
                    return;
                }
                if (rule != null) {
                    // An existing rule is accepted only if it already grants exactly this
                    // permission, though its description is not checked here; otherwise the call
                    // fails instead of overwriting it.
                    if (!MatchesExecutable(rule, executable) || !Equals(Get(rule, "Enabled"), true) ||
                        !Equals(Get(rule, "Direction"), Inbound) || !Equals(Get(rule, "Action"), Allow) || !Equals(Get(rule, "Protocol"), Tcp))
                        throw new COMException("TUN_FIREWALL_RULE_CONFLICT", unchecked((int)0x8007000D));
                    return;
                }
                // Every property is set before Add, so the collection never holds a half-built
                // rule.
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                Invoke(rule, "Name", BindingFlags.SetProperty, ruleName);
                Invoke(rule, "Description", BindingFlags.SetProperty, Owner(executable));
                Invoke(rule, "ApplicationName", BindingFlags.SetProperty, executable);
                Invoke(rule, "Protocol", BindingFlags.SetProperty, Tcp);
                Invoke(rule, "Direction", BindingFlags.SetProperty, Inbound);
                Invoke(rule, "Action", BindingFlags.SetProperty, Allow);
                Invoke(rule, "Profiles", BindingFlags.SetProperty, AllProfiles);
                Invoke(rule, "Enabled", BindingFlags.SetProperty, true);
                Invoke(rules, "Add", BindingFlags.InvokeMethod, rule);
            } finally {
                // Runs on success and on failure, releasing in the reverse order of acquisition.
                if (rule != null) Marshal.ReleaseComObject(rule);
                if (rules != null) Marshal.ReleaseComObject(rules);
                if (policy != null) Marshal.ReleaseComObject(policy);
            }
        }
        private static bool MatchesExecutable(object rule, string executable) {
            return string.Equals(Get(rule, "ApplicationName") as string, executable, StringComparison.OrdinalIgnoreCase);
        }
        private static object Get(object rule, string name) { return Invoke(rule, name, BindingFlags.GetProperty); }
        /// <summary>
        /// A late-bound COM call wraps failures in TargetInvocationException; rethrowing the inner
        /// exception with its stack lets Apply test the real COM HResult.
        /// </summary>
        private static object Invoke(object target, string name, BindingFlags operation, params object[] args) {
            try { return target.GetType().InvokeMember(name, operation, null, target, args); }
            catch (TargetInvocationException error) {
                if (error.InnerException != null) ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }
    }
}
