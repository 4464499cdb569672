using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

public class EntryPointTests {
    const string ErrorLine = "ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|";

    // Run sets the console encodings, and under Mono that replaces any Console.SetOut/SetError
    // writer, so the lines are read from ElbeTec.exe itself, started as the README starts it.
    static (int Code, string[] Out, string[] Error) Start(params string[] args) {
        var info = new ProcessStartInfo("mono", "\"" + typeof(ArkTunNativeEntryPoint).Assembly.Location + "\" " + string.Join(" ", args)) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var process = Process.Start(info)) {
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            Func<string, string[]> lines = text => text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return (process.ExitCode, lines(output), lines(error.Result));
        }
    }

    static string[] Stages(string[] error) {
        return error.Where(l => l.StartsWith("ARK_TUN_NATIVE_PROGRESS|1|")).Select(l => string.Join("|", l.Split('|').Skip(3).Take(2))).ToArray();
    }

    [Fact]
    public void WrongArgumentCountFailsWithoutProgressOrOperation() {
        var run = Start("--process-alive", "--host");
        Assert.Equal(1, run.Code);
        Assert.Equal(new[] { "IOException[HRESULT=0x80131620]: TUN_NATIVE_INVALID_OPERATION" }, run.Error);
        Assert.Equal(new[] { ErrorLine + run.Error[0] }, run.Out);
    }

    // --host reads no request and has no progress; its identity check fails here and must end in
    // the program's own ERROR line, not an unhandled exception from the paths' initializer.
    [Fact]
    public void HostFailureEndsInTheErrorLine() {
        var run = Start("--host");
        Assert.Equal(1, run.Code);
        Assert.Single(run.Error);
        Assert.Empty(Stages(run.Error));
        Assert.Equal(new[] { ErrorLine + run.Error[0] }, run.Out);
    }

    // --process-alive (like every operation but --host and --cleanup-install-tree) reads its request
    // through kernel32 first; that failure is reported at inputRead, before dispatch.
    [Fact]
    public void ProcessAliveRequestFailureIsReportedAtInputRead() {
        var run = Start("--process-alive");
        Assert.Equal(1, run.Code);
        Assert.Equal(new[] { "entrypoint|start", "inputRead|start", "inputRead|failed", "entrypoint|failed" }, Stages(run.Error));
        string detail = run.Error.Single(l => !l.StartsWith("ARK_"));
        Assert.Equal(new[] { ErrorLine + detail }, run.Out);
    }

    [Fact]
    public void ProbeConflictsFailureIsAProbeResultNotAnErrorLine() {
        var run = Start("--probe-conflicts");
        Assert.Equal(1, run.Code);
        string json = Assert.Single(run.Out);
        Assert.StartsWith("{\"error\":{\"stage\":\"request\",\"type\":\"", json);
        Assert.EndsWith("\"stageDurationsMs\":{\"registry\":0,\"adapters\":0}}", json);
        Assert.Contains(run.Error, l => l.StartsWith("TUN_CONFLICT_PROBE_FAILED:stage=request;type="));
    }
}
