/*
 * Collects per-stage timing and outcome counters for deployment operations and prints them to
 * standard output as one JSON line. A caller creates an instance, opens a scope with Begin for a
 * parent stage, optionally narrows it with Target or RuntimeObject, and wraps each step in Run.
 * Scopes live in a thread-static context, so the static helpers find the active instance without
 * it being passed. Each (parent, target) pair gets one group holding per-stage tick totals, run
 * counts, failures and expected-missing counts. Nested Run calls pause the outer stopwatch, and
 * Write then reports every group with its stages in declared order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

internal sealed class ArkTunDeploymentDetails
{
    /// <summary>
    /// Each thread has its own scope chain; Scope.Dispose restores the saved previous context, so
    /// scopes must be disposed on the creating thread in reverse order of creation.
    /// </summary>
    [ThreadStatic]
    private static Context current;
    /// <summary>
    /// Allowed stages per parent: Start ignores any stage not listed for the current parent, and
    /// Write reports stages in this order, including ones that never ran.
    /// </summary>
    internal static readonly string[] AclStages = new string[] {
        "directoryEnsure", "treeTraversal", "ancestorPins", "identityOpen", "identityValidate",
        "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup"
    };
    internal static readonly string[] PublishStages = new string[] {
        "destinationValidation", "oldTargetPreparation", "fileCopy", "atomicReplace", "newTargetAcl",
        "fileDelete", "retryDelay", "temporaryCleanup", "ancestorPins", "identityOpen", "identityValidate",
        "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup"
    };
    internal static readonly string[] ManifestStages = new string[] {
        "publishedHashes", "manifestWrite", "destinationValidation", "oldTargetPreparation", "fileCopy",
        "atomicReplace", "newTargetAcl", "fileDelete", "retryDelay", "temporaryCleanup", "ancestorPins",
        "identityOpen", "identityValidate", "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup"
    };
    internal static readonly string[] ServiceStages = new string[] {
        "controllerOpen", "initialStatus", "waitStopped", "statusRefresh", "startCall", "waitRunning",
        "controllerCleanup"
    };
    /// <summary>
    /// Reachable only through the "runtimeAcl" parent, which is also the only parent whose groups
    /// record native failures.
    /// </summary>
    private static readonly string[] RuntimeAclStages = new string[] {
        "directoryEnsure", "treeTraversal", "ancestorPins", "identityOpen", "identityValidate",
        "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup", "retryDelay", "retryRecheck"
    };
    /// <summary>
    /// Kept in insertion order and capped at 16 entries by Get.
    /// </summary>
    private readonly List<Group> groups = new List<Group>();

    /// <summary>
    /// Null for an unknown parent, which makes Begin refuse to open a scope.
    /// </summary>
    private static string[] Stages(string parent)
    {
        switch (parent)
        {
            case "snapshotAcl": return AclStages;
            case "runtimeAcl": return RuntimeAclStages;
            case "publishFiles": return PublishStages;
            case "manifest": return ManifestStages;
            case "serviceStart": return ServiceStages;
            default: return null;
        }
    }

    /// <summary>
    /// Target and RuntimeObject copy this into a new instance instead of changing it, so disposing
    /// the inner scope brings back the outer values.
    /// </summary>
    private sealed class Context
    {
        internal ArkTunDeploymentDetails Owner;
        internal string Parent;
        internal string Target;
        internal string RuntimeObject;
        internal Span Active;
    }

    private sealed class Scope : IDisposable
    {
        private readonly Context previous;
        internal Scope(Context value)
        {
            previous = current;
            current = value;
        }
        public void Dispose() { current = previous; }
    }

    /// <summary>
    /// Linear match on Parent and Target, where a null Target matches only null; once 16 groups
    /// exist a new pair gets null, so its stages and retries are dropped.
    /// </summary>
    private Group Get(Context context)
    {
        foreach (Group candidate in groups)
            if (candidate.Parent == context.Parent && candidate.Target == context.Target) return candidate;
        if (groups.Count >= 16) return null;
        var group = new Group { Parent = context.Parent, Target = context.Target, Stages = Stages(context.Parent) };
        groups.Add(group);
        return group;
    }

    /// <summary>
    /// Returns null for an unknown parent; a using statement accepts a null resource, so callers
    /// need no check.
    /// </summary>
    internal IDisposable Begin(string parent)
    {
        try
        {
            if (Stages(parent) == null) return null;
            return new Scope(new Context { Owner = this, Parent = parent });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Known file names become the role, and "trusted-files.json" becomes "codeManifest"; any other
    /// name gives a null Target, so unrecognised files share the parent's untargeted group.
    /// </summary>
    internal static IDisposable Target(string basename)
    {
        try
        {
            if (current == null) return null;
            string role = null;
            switch (basename)
            {
                case "tun_elevated_host.ps1": role = basename; break;
                case "SpeedTunService.exe": role = basename; break;
                case "ArknetTunService.exe": role = basename; break;
                case "libspeed.dll": role = basename; break;
                case "libarknet.dll": role = basename; break;
                case "wintun.dll": role = basename; break;
                case "trusted-files.json": role = "codeManifest"; break;
            }
            return new Scope(new Context {
                Owner = current.Owner, Parent = current.Parent, Target = role,
                RuntimeObject = current.RuntimeObject, Active = current.Active
            });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only under "runtimeAcl". Matches on the file name part of the path, so a path ending in
    /// "cache.db-wal" becomes "runtimeCache" and unknown names take the fallback. Target is
    /// unchanged, so the group stays the same; the role only feeds objectRole in lastNativeFailure.
    /// </summary>
    internal static IDisposable RuntimeObject(string path, string fallback)
    {
        try
        {
            if (current == null || current.Parent != "runtimeAcl") return null;
            string role = fallback;
            switch (Path.GetFileName(path))
            {
                case "singbox-tun": role = "runtimeDirectory"; break;
                case "config.json": role = "runtimeConfiguration"; break;
                case "cache.db":
                case "cache.db-shm":
                case "cache.db-wal":
                case "cache.db-journal": role = "runtimeCache"; break;
                case "singbox.log":
                case "host.launch.log":
                case "host.logs.out": role = "runtimeLog"; break;
                case "host.status":
                case "host.pid":
                case "host.command":
                case "host.protect":
                case "host.protocol":
                case "host.core-state.command":
                case "host.core-state.status":
                case "host.lock":
                case "host.owner.pid": role = "runtimeHostState"; break;
            }
            return new Scope(new Context {
                Owner = current.Owner, Parent = current.Parent, Target = current.Target,
                RuntimeObject = role, Active = current.Active
            });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A Win32Exception gives its code directly; otherwise only HRESULTs of the form 0x8007xxxx
    /// yield their low 16 bits, for example 0x80070005 gives 5, and anything else gives 0.
    /// </summary>
    internal static int Win32Code(Exception error)
    {
        Win32Exception native = error as Win32Exception;
        if (native != null) return native.NativeErrorCode;
        uint hresult = unchecked((uint)error.HResult);
        if ((hresult & 0xFFFF0000u) != 0x80070000u) return 0;
        return unchecked((int)hresult & 0xFFFF);
    }

    /// <summary>
    /// Null when no scope is open, the stage is not allowed for the parent, or the group cap is
    /// reached; Run then executes without timing.
    /// </summary>
    private static Span Start(string stage)
    {
        try
        {
            if (current == null || Array.IndexOf(Stages(current.Parent), stage) < 0) return null;
            Group group = current.Owner.Get(current);
            return group == null ? null : new Span(current, group, stage);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The operation's own exception is recorded and then rethrown with its stack intact, while
    /// exceptions from the instrumentation itself are swallowed. Recording comes before the finally
    /// block, so the failure is tied to this span before Finish restores the outer one.
    /// </summary>
    internal static T Run<T>(string stage, Func<T> operation)
    {
        Span span = Start(stage);
        bool success = false;
        try
        {
            T result = operation();
            success = true;
            return result;
        }
        catch (Exception native)
        {
            try { if (span != null) span.RecordNativeFailure(native); }
            catch (Exception) { }
            throw;
        }
        finally
        {
            try { if (span != null) span.Finish(success); }
            catch (Exception) { }
        }
    }

    internal static void Run(string stage, Action operation)
    {
        // The dummy int result lets the generic overload handle timing for actions.
        Run<int>(stage, delegate { operation(); return 0; });
    }

    /// <summary>
    /// Only takes effect for an identityOpen span that then succeeds; see MarkExpectedMissing and
    /// Finish.
    /// </summary>
    internal static void ExpectedMissing()
    {
        try { if (current != null && current.Active != null) current.Active.MarkExpectedMissing(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Counted per group and capped at 4096.
    /// </summary>
    internal static void Retry()
    {
        try
        {
            if (current != null)
            {
                Group group = current.Owner.Get(current);
                if (group != null && group.Retries < 4096) group.Retries++;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Strings are tested before IEnumerable because a string is enumerable, and IDictionary before
    /// IEnumerable for the same reason. Strings get backslashes and double quotes escaped; numbers
    /// use the invariant culture.
    /// </summary>
    private static string Json(object value)
    {
        if (value == null) return "null";
        string text = value as string;
        if (text != null) return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            var result = new StringBuilder("{"); bool first = true;
            foreach (DictionaryEntry item in dictionary)
            { if (!first) result.Append(','); first = false; result.Append(Json(item.Key)); result.Append(':'); result.Append(Json(item.Value)); }
            return result.Append('}').ToString();
        }
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable != null)
        {
            var result = new StringBuilder("["); bool first = true;
            foreach (object item in enumerable)
            { if (!first) result.Append(','); first = false; result.Append(Json(item)); }
            return result.Append(']').ToString();
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private sealed class Group
    {
        internal string Parent;
        internal string Target;
        internal string[] Stages;
        internal readonly Dictionary<string, long> Ticks = new Dictionary<string, long>();
        internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Failures = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> ExpectedMissingCounts = new Dictionary<string, int>();
        internal int Retries;
        /// <summary>
        /// Lets RecordNativeFailure skip an exception it has already seen as that exception passes
        /// outward through enclosing Run calls.
        /// </summary>
        internal Exception LastRuntimeError;
        internal Dictionary<string, object> LastNativeFailure;
    }

    private sealed class Span
    {
        private readonly Context context;
        private readonly Group group;
        private readonly string stage;
        private readonly Span previous;
        private readonly Stopwatch clock = new Stopwatch();
        private bool finished;
        private bool expectedMissing;
        /// <summary>
        /// Pausing the enclosing span keeps time spent in inner stages out of the outer stage. For
        /// example, a 10 ms outer stage containing a 4 ms inner one records about 6 ms and 4 ms.
        /// </summary>
        internal Span(Context value, Group target, string name)
        {
            context = value; group = target; stage = name; previous = value.Active;
            if (previous != null) previous.clock.Stop();
            value.Active = this;
            clock.Start();
        }
        internal void Finish(bool success)
        {
            // The guard makes a second Finish a no-op, so counters are added only once.
            if (finished) return; finished = true; clock.Stop();
            try
            {
                // A missing key leaves the out value at zero, so the first run starts from 0.
                long ticks; group.Ticks.TryGetValue(stage, out ticks);
                int count; group.Counts.TryGetValue(stage, out count);
                int failures; group.Failures.TryGetValue(stage, out failures);
                int missing; group.ExpectedMissingCounts.TryGetValue(stage, out missing);
                group.Ticks[stage] = ticks + clock.ElapsedTicks;
                group.Counts[stage] = count + 1;
                group.Failures[stage] = failures + (success ? 0 : 1);
                // An expected miss counts only when the stage also succeeded.
                group.ExpectedMissingCounts[stage] = missing + (success && expectedMissing ? 1 : 0);
            }
            finally { context.Active = previous; if (previous != null) previous.clock.Start(); }
        }
        internal void MarkExpectedMissing() { if (stage == "identityOpen") expectedMissing = true; }
        internal void RecordNativeFailure(Exception error)
        {
            // The innermost Run records first, so the stage reported is where the exception arose,
            // and outer spans see the same reference and skip it.
            if (group.Parent != "runtimeAcl" || object.ReferenceEquals(group.LastRuntimeError, error)) return;
            int code = ArkTunDeploymentDetails.Win32Code(error);
            // Zero from Win32Code means no Win32 code was found, so nothing is recorded.
            if (code < 1 || code > 65535) return;
            group.LastRuntimeError = error;
            group.LastNativeFailure = new Dictionary<string,object> {
                { "stage", stage },
                { "objectRole", context.RuntimeObject ?? "runtimeDirectory" },
                { "win32Code", code }
            };
        }
    }

    /// <summary>
    /// Prints nothing when no group was created; otherwise prints exactly one line with a fixed
    /// prefix.
    /// </summary>
    internal void Write()
    {
        try
        {
            if (groups.Count == 0) return;
            var wires = new List<Dictionary<string, object>>();
            foreach (Group group in groups)
            {
                var durations = new Dictionary<string, long>(); var statuses = new Dictionary<string, string>();
                var counts = new Dictionary<string, int>(); var failures = new Dictionary<string, int>();
                var missing = new Dictionary<string, int>();
                foreach (string stage in group.Stages)
                {
                    long ticks; group.Ticks.TryGetValue(stage, out ticks);
                    int count; group.Counts.TryGetValue(stage, out count);
                    int failure; group.Failures.TryGetValue(stage, out failure);
                    int expectedMissing; group.ExpectedMissingCounts.TryGetValue(stage, out expectedMissing);
                    counts[stage] = count; failures[stage] = failure;
                    // A stage that never ran is "notExecuted", and any single failure marks it
                    // "failed" even if other runs succeeded.
                    statuses[stage] = count == 0 ? "notExecuted" : failure == 0 ? "success" : "failed";
                    missing[stage] = expectedMissing;
                    // Integer conversion to milliseconds truncates: with a frequency of 10,000,000
                    // and 25,000,000 ticks, this gives 2500. Only stages that ran get a duration.
                    if (count != 0) durations[stage] = ticks * 1000L / Stopwatch.Frequency;
                }
                var wire = new Dictionary<string, object> {
                    { "parentStage", group.Parent }, { "stageDurationsMs", durations },
                    { "stageStatuses", statuses }, { "stageCounts", counts },
                    { "stageFailureCounts", failures }, { "stageExpectedMissingCounts", missing },
                    { "retryCount", group.Retries }
                };
                // The key is omitted rather than written as null for untargeted groups.
                if (group.Target != null) wire["target"] = group.Target;
                if (group.LastNativeFailure != null) wire["lastNativeFailure"] = group.LastNativeFailure;
                wires.Add(wire);
            }
            Console.WriteLine("ARK_TUN_DEPLOYMENT_DETAILS|" + Json(new Dictionary<string, object> {
                { "schema", 1 }, { "groups", wires.ToArray() }
            }));
        }
        catch (Exception) { }
    }
}
