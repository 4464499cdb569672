/*
 * Tests the acceleration conflict probe and the native progress writer using fakes and captured
 * console streams. The probe takes a user SID and an ISource that supplies proxy registry values
 * and adapter records, checks them stage by stage, and returns a result dictionary. A failure is
 * reported inside that dictionary under error, naming the stage, instead of being thrown.
 * EncodeResult turns the dictionary into ASCII-only JSON. Parallel runs are disabled for the whole
 * assembly because tests swap the process-wide Console.Error and Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConflictProbeTests {
    /// <summary>
    /// A user SID in the form the probe accepts. S-1-5-18, and a last part beyond the 32-bit range,
    /// fail at the caller stage.
    /// </summary>
    const string Sid = "S-1-5-21-1-2-3-1001";

    sealed class Source : ArkAccelerationConflictProbe.ISource {
        /// <summary>
        /// Enabled stays null unless a test sets it, so each test chooses the value's type; Pac
        /// supplies a URL for the result to echo back.
        /// </summary>
        public object Enabled, Pac = "http://pac.example/proxy.pac";
        public List<ArkAccelerationConflictProbe.AdapterRecord> Adapters = new List<ArkAccelerationConflictProbe.AdapterRecord> {
            Adapter("Ethernet", new ArkAccelerationConflictProbe.AddressRecord { Address = IPAddress.Parse("192.168.1.5"), Mask = IPAddress.Parse("255.255.255.0") }),
            Adapter("TUN", new ArkAccelerationConflictProbe.AddressRecord { Address = IPAddress.Parse("10.0.0.1"), Mask = IPAddress.Parse("255.255.255.252") },
                new ArkAccelerationConflictProbe.AddressRecord { Address = IPAddress.Parse("fe80::1") })
        };
        /// <summary>
        /// The SID is ignored here, so any SID that passes the caller check reaches the registry
        /// and adapter stages.
        /// </summary>
        public ArkAccelerationConflictProbe.ProxySettings ReadRegistry(string userSid) {
            return new ArkAccelerationConflictProbe.ProxySettings { Enabled = Enabled, Pac = Pac };
        }
        public IEnumerable<ArkAccelerationConflictProbe.AdapterRecord> ReadAdapters() { return Adapters; }
    }

    static ArkAccelerationConflictProbe.AdapterRecord Adapter(string name, params ArkAccelerationConflictProbe.AddressRecord[] addresses) {
        return new ArkAccelerationConflictProbe.AdapterRecord { Name = name, Description = name + " adapter", Type = "Ethernet", Status = "Up", Addresses = addresses };
    }

    static string Stage(Dictionary<string, object> result) {
        return (string)((Dictionary<string, object>)result["error"])["stage"];
    }

    [Fact]
    public void ProbeReportsProxyAndAdapters() {
        var result = ArkAccelerationConflictProbe.Probe(Sid, new Source { Enabled = 1 });
        Assert.True((bool)result["proxyEnabled"]);
        Assert.Equal("http://pac.example/proxy.pac", result["pacUrl"]);
        var adapters = ((object[])result["adapters"]).Cast<Dictionary<string, object>>().ToArray();
        Assert.Equal(new[] { "Ethernet", "TUN" }, adapters.Select(a => (string)a["name"]));
        Assert.Equal(new[] { "10.0.0.1/30", "fe80::1" }, (string[])adapters[1]["addresses"]);
        string json = ArkAccelerationConflictProbe.EncodeResult(result);
        // Keys appear in insertion order, with proxyEnabled first, and each stage's duration is
        // included.
        Assert.StartsWith("{\"proxyEnabled\":true,\"pacUrl\":\"http://pac.example/proxy.pac\",\"adapters\":[{\"name\":\"Ethernet\"", json);
        Assert.Contains("\"addresses\":[\"192.168.1.5\"]", json);
        Assert.Contains("\"stageDurationsMs\":{\"registry\":", json);
    }

    [Theory]
    [InlineData("S-1-5-18")]
    [InlineData("S-1-5-21-1-2-3-99999999999")]
    public void MalformedSidFailsAtCaller(string sid) {
        Assert.Equal("caller", Stage(ArkAccelerationConflictProbe.Probe(sid, new Source())));
    }

    [Fact]
    public void InvalidProxyValuesFailAtRegistry() {
        // An array or a word as Enabled fails, and so does a byte-array PAC value. A blank Enabled
        // string reads as off, and a null PAC as an empty URL.
        Assert.Equal("registry", Stage(ArkAccelerationConflictProbe.Probe(Sid, new Source { Enabled = new[] { "1" } })));
        Assert.Equal("registry", Stage(ArkAccelerationConflictProbe.Probe(Sid, new Source { Enabled = "yes" })));
        Assert.Equal("registry", Stage(ArkAccelerationConflictProbe.Probe(Sid, new Source { Pac = new byte[] { 1 } })));
        var blank = ArkAccelerationConflictProbe.Probe(Sid, new Source { Enabled = "  ", Pac = null });
        Assert.False((bool)blank["proxyEnabled"]);
        Assert.Equal("", blank["pacUrl"]);
    }

    [Fact]
    public void IncompleteAdapterOrMasklessIpv4FailsAtAdapters() {
        // A null Status on an adapter fails the adapters stage, and so does an IPv4 address
        // without a mask; that error also names the exception type.
        var incomplete = new Source();
        incomplete.Adapters[0].Status = null;
        Assert.Equal("adapters", Stage(ArkAccelerationConflictProbe.Probe(Sid, incomplete)));
        var masked = new Source();
        masked.Adapters[0].Addresses = new[] { new ArkAccelerationConflictProbe.AddressRecord { Address = IPAddress.Parse("192.168.1.5") } };
        var failure = ArkAccelerationConflictProbe.Probe(Sid, masked);
        Assert.Equal("adapters", Stage(failure));
        Assert.Equal("InvalidDataException", ((Dictionary<string, object>)failure["error"])["type"]);
    }

    [Fact]
    public void EncodeResultEscapesNonAscii() {
        string json = ArkAccelerationConflictProbe.EncodeResult(new Dictionary<string, object> { { "name", "网卡é" } });
        Assert.Equal("{\"name\":\"\\u7f51\\u5361\\u00e9\"}", json);
    }
}

public class NativeProgressTests {
    /// <summary>
    /// Redirects Console.Error while the progress object runs, restores it in finally, and returns
    /// the non-empty lines. enabled goes straight to the constructor.
    /// </summary>
    static string[] Capture(Action<ArkTunNativeProgress> run, bool enabled = true) {
        var previous = Console.Error;
        var writer = new StringWriter();
        Console.SetError(writer);
        try { run(new ArkTunNativeProgress(enabled)); } finally { Console.SetError(previous); }
        return writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void StagesWriteStartAndClosingLines() {
        var lines = Capture(progress => {
            // Measure writes a start line before the delegate and a success or failed line after
            // it, all numbered in one sequence. MeasureExitCode returns 3 but records it as
            // failed. A stage name it does not know writes nothing.
            Assert.Equal(4, progress.Measure("inputRead", () => 4));
            Assert.Throws<IOException>(() => progress.Measure<int>("inputParse", () => { throw new IOException(); }));
            Assert.Equal(3, progress.MeasureExitCode("operationDispatch", () => 3));
            progress.Measure("unknownStage", () => 0);
        });
        // Each line starts with the prefix and format version 1, and start lines end in |0.
        // Closing lines carry one more trailing field, which the selector cuts at the last pipe
        // before comparing.
        Assert.Equal(new[] { "1|inputRead|start|0", "2|inputRead|success", "3|inputParse|start|0", "4|inputParse|failed",
            "5|operationDispatch|start|0", "6|operationDispatch|failed" },
            lines.Select(l => l.Substring("ARK_TUN_NATIVE_PROGRESS|1|".Length)).Select((l, i) => i % 2 == 0 ? l : l.Substring(0, l.LastIndexOf('|'))));
    }

    [Fact]
    public void UnsupportedOperationIsSilentAndLinesAreCapped() {
        // Operation names are matched case-sensitively.
        Assert.False(ArkTunNativeProgress.SupportsOperation("--Verify"));
        Assert.True(ArkTunNativeProgress.SupportsOperation("--verify"));
        Assert.Empty(Capture(progress => progress.Measure("inputRead", () => 0), enabled: false));
        // Forty stages would give eighty lines, but output stops at 32, so the last line kept is
        // the success line of the sixteenth stage.
        var lines = Capture(progress => { for (int i = 0; i < 40; i++) progress.Measure("entrypoint", () => 0); });
        Assert.Equal(32, lines.Length);
        Assert.StartsWith("ARK_TUN_NATIVE_PROGRESS|1|32|entrypoint|success|", lines[31]);
    }
}
