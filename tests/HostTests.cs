/*
 * Tests the host's configuration sanitizer, the startup profile's coexistence-route detection, the
 * native log sanitizer and several runtime helpers through their static entry points.
 * Host.SafeConfiguration takes client JSON plus a rooted state folder and returns rewritten JSON
 * text. The Safe helper parses that text back so At can walk nested objects and arrays.
 * ArkTunStartupProfile.Prepare then takes such text and reports, through an out parameter, a
 * CoexistenceRoutes object that must pass ValidateBeforeStart. Failures throughout surface as an
 * IOException whose Message is a fixed code, and the tests compare that code exactly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using ArkTunHostImplementation;
using ArkTunStartupImplementation;
using Xunit;

public class HostConfigurationTests {
    /// <summary>
    /// This folder must be rooted, because SafeConfiguration rejects a relative or blank state
    /// folder, as StateFolderMustBeRooted shows. The expected cache and bypass paths are built from
    /// it.
    /// </summary>
    static readonly string State = Path.Combine(Path.GetTempPath(), "thost-state");

    /// <summary>
    /// Round-trips the sanitized text through JavaScriptSerializer so assertions see the structure
    /// the core would read. A top-level JSON object comes back as Dictionary&lt;string, object&gt;,
    /// so the cast fails for any other shape.
    /// </summary>
    static Dictionary<string, object> Safe(string json) {
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Host.SafeConfiguration(json, State));
    }

    /// <summary>
    /// An int step indexes an object[], the form JavaScriptSerializer gives JSON arrays, and a
    /// string step looks up a dictionary key. For example, At(root, "route", "rule_set", 0) reads
    /// root["route"]["rule_set"][0]. The final value must be a JSON object, or the last cast
    /// throws.
    /// </summary>
    static Dictionary<string, object> At(object value, params object[] path) {
        foreach (object step in path)
            value = step is int ? ((object[])value)[(int)step] : ((Dictionary<string, object>)value)[(string)step];
        return (Dictionary<string, object>)value;
    }

    // Job --host / START: the configuration the host hands the core keeps cache and bypass rules in
    // the state folder and logs at info, whatever the client wrote.
    [Fact]
    public void HostStartsTheCoreWithRedirectedStateAndInfoLogging() {
        // The input sets every kind of path-bearing key. The log output, the cache file and a
        // local rule set tagged bypass-list must be overridden. A relative rule-set file and URL
        // paths on a transport and on DNS servers must come through unchanged.
        var root = Safe(@"{""log"":{""level"":""debug"",""disabled"":true,""output"":""C:\\x.log""},
            ""experimental"":{""cache_file"":{""enabled"":true,""path"":""C:\\evil.db""}},
            ""route"":{""rule_set"":[{""tag"":""bypass-list"",""type"":""local"",""path"":""C:\\a.json""},{""tag"":""ads"",""type"":""local"",""path"":""ads.srs""}],
                       ""rules"":[{""rules"":[{""process_path_regex"":[""x""]}]},{""process_path"":[""C:\\app.exe""]}]},
            ""outbounds"":[{""type"":""vless"",""pathway"":1,""transport"":{""type"":""ws"",""path"":""/ws""}}],
            ""dns"":{""servers"":[{""type"":""https"",""path"":""/dns-query""},{""type"":""h3"",""path"":""""}]}}");
        var log = At(root, "log");
        Assert.Equal("info", log["level"]);
        Assert.Equal(false, log["disabled"]);
        Assert.False(log.ContainsKey("output"));
        Assert.Equal(Path.Combine(State, "cache.db"), At(root, "experimental", "cache_file")["path"]);
        // Only the rule set tagged bypass-list moves to bypass.json in the state folder; the next
        // rule set keeps its relative path.
        Assert.Equal(Path.Combine(State, "bypass.json"), At(root, "route", "rule_set", 0)["path"]);
        Assert.Equal("ads.srs", At(root, "route", "rule_set", 1)["path"]);
        Assert.Equal("/ws", At(root, "outbounds", 0, "transport")["path"]);
        Assert.Equal("/dns-query", At(root, "dns", "servers", 0)["path"]);

        // An empty object still gains log and cache sections, so these defaults never depend on
        // the client writing them.
        var bare = Safe("{}");
        Assert.Equal("info", At(bare, "log")["level"]);
        Assert.Equal(Path.Combine(State, "cache.db"), At(bare, "experimental", "cache_file")["path"]);
    }

    /// <summary>
    /// Key names are matched without regard to case, since GeoIP_Path is reported as
    /// route.geoip_path. A udp DNS server with a path fails, and so do https paths that start with
    /// two slashes or contain a space, while the first test's https and h3 entries pass. A
    /// non-string bypass rule-set path gives the bare PATH code. Top-level JSON that is not an
    /// object, truncated text and a non-object log section give the JSON code.
    /// </summary>
    [Theory]
    [InlineData(@"{""route"":{""GeoIP_Path"":""g.db""}}", "TUN_UNTRUSTED_CONFIG_PATH:route.geoip_path")]
    [InlineData(@"{""experimental"":{""clash_api"":{""external_ui"":""ui""}}}", "TUN_UNTRUSTED_CONFIG_PATH:experimental.clash_api.external_ui")]
    [InlineData(@"{""dns"":{""servers"":[{""type"":""udp"",""path"":""/q""}]}}", "TUN_UNTRUSTED_CONFIG_PATH:dns.servers[].path")]
    [InlineData(@"{""dns"":{""servers"":[{""type"":""https"",""path"":""//evil/q""}]}}", "TUN_UNTRUSTED_CONFIG_PATH:dns.servers[].path")]
    [InlineData(@"{""dns"":{""servers"":[{""type"":""https"",""path"":""/a b""}]}}", "TUN_UNTRUSTED_CONFIG_PATH:dns.servers[].path")]
    [InlineData(@"{""route"":{""rule_set"":[{""tag"":""bypass-list"",""path"":1}]}}", "TUN_UNTRUSTED_CONFIG_PATH")]
    [InlineData(@"[1]", "TUN_UNTRUSTED_CONFIG_JSON")]
    [InlineData(@"{""log"":", "TUN_UNTRUSTED_CONFIG_JSON")]
    [InlineData(@"{""log"":""on""}", "TUN_UNTRUSTED_CONFIG_JSON")]
    public void PathLikeKeysAndMalformedConfigurationsAreRejected(string json, string error) {
        Assert.Equal(error, Assert.Throws<IOException>(() => Host.SafeConfiguration(json, State)).Message);
    }

    [Fact]
    public void StateFolderMustBeRooted() {
        // A relative folder and a whitespace-only string both fail with the STATE code, even
        // though the JSON {} is valid.
        Assert.Equal("TUN_UNTRUSTED_CONFIG_STATE", Assert.Throws<IOException>(() => Host.SafeConfiguration("{}", "state")).Message);
        Assert.Equal("TUN_UNTRUSTED_CONFIG_STATE", Assert.Throws<IOException>(() => Host.SafeConfiguration("{}", " ")).Message);
    }

    // The core receives the prepared text unchanged; a tun inbound without auto_route and with
    // route addresses asks the host for coexistence routes, which are checked before the start.
    [Fact]
    public void PreparedStartKeepsTheTextAndFindsCoexistenceRoutes() {
        // The text is produced by SafeConfiguration first, so Prepare sees host-form text: a tun
        // inbound with auto_route false and two IPv4 prefixes, next to a mixed inbound.
        string safe = Host.SafeConfiguration(@"{""inbounds"":[{""type"":""mixed""},{""type"":""tun"",""interface_name"":""speed-tun"",
            ""address"":[""172.19.112.1/30""],""auto_route"":false,""route_address"":[""10.0.0.0/8"",""192.168.1.0/24""]}]}", State);
        CoexistenceRoutes routes;
        // Equality with safe shows that Prepare does not rewrite the text. A non-null routes
        // object shows that coexistence was requested.
        Assert.Equal(safe, ArkTunStartupProfile.Prepare(safe, State, new List<IntPtr>(), out routes));
        Assert.NotNull(routes);
        routes.ValidateBeforeStart();
        // A route_address that is neither a string nor a list reaches the check as no list at all.
        CoexistenceRoutes numeric;
        ArkTunStartupProfile.Prepare(@"{""inbounds"":[{""type"":""tun"",""auto_route"":false,""route_address"":5}]}", State, new List<IntPtr>(), out numeric);
        // Prepare itself accepts the number 5; the failure only appears at ValidateBeforeStart.
        Assert.Equal("TUN_COEXISTENCE_ROUTE_INVALID", Assert.Throws<IOException>(() => numeric.ValidateBeforeStart()).Message);
    }

    /// <summary>
    /// Only the last case yields routes. The inbound must be tun, auto_route must be present and
    /// false, and the route list must be non-empty. A missing auto_route gives no routes, just as
    /// true does. inet4_route_address also counts and may be a single string instead of a list.
    /// </summary>
    [Theory]
    [InlineData(@"{""type"":""tun"",""auto_route"":true,""route_address"":[""10.0.0.0/8""]}", false)]
    [InlineData(@"{""type"":""tun"",""route_address"":[""10.0.0.0/8""]}", false)]
    [InlineData(@"{""type"":""tun"",""auto_route"":false,""route_address"":[]}", false)]
    [InlineData(@"{""type"":""tun"",""auto_route"":false}", false)]
    [InlineData(@"{""type"":""mixed"",""auto_route"":false,""route_address"":[""10.0.0.0/8""]}", false)]
    [InlineData(@"{""type"":""tun"",""auto_route"":false,""inet4_route_address"":""10.0.0.0/8""}", true)]
    public void CoexistenceNeedsATunInboundWithoutAutoRouteAndWithRoutes(string inbound, bool expected) {
        CoexistenceRoutes routes;
        ArkTunStartupProfile.Prepare(@"{""inbounds"":[" + inbound + "]}", State, new List<IntPtr>(), out routes);
        // A null out value means no coexistence routes, so validation runs only when routes exist.
        Assert.Equal(expected, routes != null);
        if (expected) routes.ValidateBeforeStart();
    }

    [Theory]
    [InlineData("10.0.0.1/8")]
    [InlineData("fe80::/64")]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.0/x")]
    [InlineData(null)]
    public void RoutesOtherThanIPv4PrefixesFailBeforeTheStart(string prefix) {
        var routes = new CoexistenceRoutes(new object[] { "0.0.0.0/0", "10.0.0.1/32", prefix });
        Assert.Equal("TUN_COEXISTENCE_ROUTE_INVALID", Assert.Throws<IOException>(() => routes.ValidateBeforeStart()).Message);
    }
}

public class NativeLogSanitizerTests {
    /// <summary>
    /// A null expected value means the input must come back unchanged, as with a pipe-delimited
    /// reply line holding a UUID with no key in front. A null input becomes empty, and CR, LF,
    /// U+2028, NUL and U+0085 each become one space. A value after password, uuid or private_key
    /// becomes ***, in JSON form (quotes, spaces and pipes included) or key=value form, and so does
    /// the user part of a vless URI. Pipes outside those values stay in place.
    /// </summary>
    [Theory]
    [InlineData("OK|CORE_STATE_ADAPTER|4120|638712345678901234|52|running|3f2504e0-4f89-11d3-9a0c-0305e82c3301|7", null)]
    [InlineData(null, "")]
    [InlineData("a\r\nb\u2028c\0d\u0085e", "a  b c d e")]
    [InlineData("{\"password\":\"p w|x\",\"uuid\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\"}", "{\"password\":***,\"uuid\":***}")]
    [InlineData("ERROR|SING:2|private_key = k1;uuid=u|next", "ERROR|SING:2|private_key = ***;uuid=***|next")]
    [InlineData("dial vless://id-1@host:443/p failed", "dial vless://***@host:443/p failed")]
    public void CleanKeepsReplyShapesMasksSecretsAndIsIdempotent(string value, string expected) {
        string clean = NativeLogSanitizer.Clean(value);
        Assert.Equal(expected ?? value, clean);
        // A second pass must change nothing, so *** must never be matched as a secret again.
        Assert.Equal(clean, NativeLogSanitizer.Clean(clean));
    }

    [Fact]
    public void StatusDetailIsOneBoundedField() {
        Assert.Equal("", NativeLogSanitizer.StatusDetail(null));
        // StatusDetail cleans the text, turns pipes into spaces and trims the ends, so the result
        // fits one pipe-delimited field. Here a|b gives "a b", and CR LF gives two spaces.
        Assert.Equal("open a b:  uuid=*** next", NativeLogSanitizer.StatusDetail(" open a|b:\r\nuuid=u1|next "));
        // Cut at 512 characters, then trimmed.
        Assert.Equal(new string('x', 500), NativeLogSanitizer.StatusDetail(new string('x', 500) + new string(' ', 20) + "tail"));
    }
}

public class HostServiceAndRuntimeTests {
    // Service mode: a crash code of ElbeTec.exe --host is recorded, the host's own exits are not.
    [Theory]
    [InlineData(0xC0000005u, true)]
    [InlineData(2u, false)]
    public void ServiceRecordsOnlyCrashExitsOfTheHost(uint code, bool crash) {
        // The unchecked cast keeps the bit pattern of a code above int.MaxValue as a negative int.
        // That large code counts as a crash; the small code 2 does not.
        Assert.Equal(crash, SpeedTunService.IsHostCrashExit(unchecked((int)code)));
    }

    // {0} is an hour ahead, {1} now (expiry is exclusive), in Unix seconds.
    [Theory]
    [InlineData("1", "{0}", true)]
    [InlineData("1", "{1}", false)]
    [InlineData("2", "{0}", false)]
    [InlineData("1", "soon", false)]
    [InlineData("1", null, false)]
    public void LogsNeedTheSwitchAndAnUnexpiredGrant(string enabled, string expires, bool expected) {
        // Each case gets a fresh folder, deleted in finally, so one case's switch and grant files
        // cannot reach another.
        string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "thost-" + Guid.NewGuid().ToString("N"))).FullName;
        try {
            // 621355968000000000 is the tick count at the Unix epoch, and a second has ten million
            // ticks, so the result is whole Unix seconds.
            long now = (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L;
            if (enabled != null) File.WriteAllText(Path.Combine(work, "host.log_enabled"), enabled);
            // A template with no placeholder, such as soon, is written as is and must fail to
            // parse. A missing file means there is no grant, and a switch value other than 1 fails
            // even with a valid grant.
            if (expires != null) File.WriteAllText(Path.Combine(work, "host.log_expires_at"), string.Format(expires, now + 3600, now));
            Assert.Equal(expected, ArkTunRuntimeIO.CaptureEnabled(work));
            Assert.Equal(expected, ArkTunRuntimeIO.CanWriteLogs(work));
        } finally { Directory.Delete(work, true); }
    }

    // Uninstall removes the host's firewall rule only when it is the one Ensure made for this image.
    [Fact]
    public void OnlyTheRuleMadeForThisExecutableCountsAsOwned() {
        string exe = Path.Combine(Path.GetTempPath(), "ElbeTec.exe");
        const string owner = "ElbeTec TCP forwarding for the Windows TUN system stack";
        // The rule path matches without regard to case, but the owner description must match
        // exactly. A different path, such as one with .old appended, is not owned.
        Assert.True(ArkTunFirewallImplementation.SystemStackFirewall.OwnedRule(exe, exe.ToUpperInvariant(), owner));
        Assert.False(ArkTunFirewallImplementation.SystemStackFirewall.OwnedRule(exe, exe, owner.ToLowerInvariant()));
        Assert.False(ArkTunFirewallImplementation.SystemStackFirewall.OwnedRule(exe, exe + ".old", owner));
    }

    /// <summary>
    /// Only the allow-list code counts as a rejection. Any other exception, or none at all, returns
    /// false.
    /// </summary>
    static bool Rejected(Action write) {
        Exception problem = Record.Exception(write);
        return problem is IOException && problem.Message == "TUN_UNTRUSTED_RUNTIME_PATH";
    }

    // The host writes only listed names directly in its folder; the names it and the native log
    // callback use pass, anything else fails before a file is opened.
    [Fact]
    public void RuntimeWritesStayOnTheAllowList() {
        string work = Path.Combine(Path.GetTempPath(), "thost-work"), state = Path.Combine(work, "state");
        // The rejected writes are a name not on the list, a listed name in a subfolder, a relative
        // folder, a name with an alternate-stream suffix, and temp names whose number has a
        // leading zero or a minus sign. WriteAtomic also refuses host.lock.
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(work, "config.json"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(state, "host.status"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write("work", Path.Combine("work", "host.lock"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(work, "host.lock:s"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(work, "host.status.0123.tmp"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(work, "host.status.-5.tmp"), "x", false)));
        Assert.True(Rejected(() => ArkTunRuntimeIO.WriteAtomic(work, Path.Combine(work, "host.lock"), "x")));
        // WriteWithPolicy accepts the callback log in the state subfolder when the work folder is
        // its last argument. A status temp name with a plain digit suffix also passes.
        Assert.False(Rejected(() => ArkTunRuntimeIO.WriteWithPolicy(state, Path.Combine(state, "Melvania-callback.log"), "x", true, work)));
        Assert.False(Rejected(() => ArkTunRuntimeIO.Write(work, Path.Combine(work, "host.core-state.status.4321.tmp"), "x", false)));
    }

    [Fact]
    public void DeploymentDetailsReportStagesPerTargetAndTheRuntimeFailure() {
        var details = new ArkTunDeploymentDetails();
        var failure = new Win32Exception(5);
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // Write prints one ARK_TUN_DEPLOYMENT_DETAILS line to standard output. Console.Out is
        // restored in finally so later tests keep their console.
        Console.SetOut(output);
        try {
            // Begin returns null for a stage name it does not know.
            Assert.Null(details.Begin("unknown"));
            // The static Run, RuntimeObject and Retry calls attach to the group opened by the
            // enclosing Begin. Run records success, or failed when the delegate throws, and
            // rethrows the same exception object. RuntimeObject maps the config.json path to the
            // role runtimeConfiguration, which the last native failure carries with the code 5
            // from the Win32Exception. A stage never run, such as treeTraversal, is reported as
            // notExecuted, and Retry raises retryCount to 1.
            using (details.Begin("runtimeAcl")) {
                ArkTunDeploymentDetails.Run("directoryEnsure", () => { });
                using (ArkTunDeploymentDetails.RuntimeObject(Path.Combine("w", "config.json"), "runtimeEntry"))
                    Assert.Same(failure, Record.Exception(() => ArkTunDeploymentDetails.Run("identityOpen", () => { throw failure; })));
                ArkTunDeploymentDetails.Retry();
            }
            // A second group records its Target name, and Run passes the delegate's return value
            // of 7 through.
            using (details.Begin("publishFiles"))
            using (ArkTunDeploymentDetails.Target("libspeed.dll"))
                Assert.Equal(7, ArkTunDeploymentDetails.Run("fileCopy", () => 7));
            details.Write();
        } finally { Console.SetOut(console); }
        string line = output.ToString();
        Assert.StartsWith("ARK_TUN_DEPLOYMENT_DETAILS|{\"schema\":1,\"groups\":[{\"parentStage\":\"runtimeAcl\"", line);
        Assert.Contains("\"directoryEnsure\":\"success\",\"treeTraversal\":\"notExecuted\"", line);
        Assert.Contains("\"identityOpen\":\"failed\"", line);
        Assert.Contains("\"retryCount\":1,\"lastNativeFailure\":{\"stage\":\"identityOpen\",\"objectRole\":\"runtimeConfiguration\",\"win32Code\":5}", line);
        Assert.Contains("{\"parentStage\":\"publishFiles\"", line);
        Assert.Contains("\"target\":\"libspeed.dll\"", line);
        // Win32Code takes the low 16 bits of an HRESULT in the Win32 facility: 0x80070020 gives
        // 0x20, which is 32. 0x8000FFFF is in another facility, so it gives 0.
        Assert.Equal(32, ArkTunDeploymentDetails.Win32Code(new IOException("x", unchecked((int)0x80070020))));
        Assert.Equal(0, ArkTunDeploymentDetails.Win32Code(new COMException("x", unchecked((int)0x8000FFFF))));
    }
}
