/*
 * Drives the deployment module through its interfaces with scripted fakes that log each call, then
 * compares the exact call sequence, result fields and error codes. The Install fake answers
 * verifications from a queue: first the pre-install check, then the post-verification. The shared
 * Calls base throws a chosen failure right after logging a chosen step, so a test can stop the
 * flow at one point and see what ran. Other fakes script the idle probe, the controlled upgrade,
 * uninstall service control, the legacy and flat replacement steps and the shell inspector. Pure
 * classifiers and validators are called directly with literal inputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using D = ArkTunNativeDeployment;

// The deployment jobs through the seams the code offers; the Windows calls behind them (SCM,
// handles, ACLs, processes) stay out of reach here.
public class DeploymentTests {
  /// <summary>
  /// The user SID passed to every install and expected back in the written manifest.
  /// </summary>
  const string Sid = "S-1-5-21-1-2-3-1001";

  /// <summary>
  /// Builds a verification result with the fields the deployment code reads. failureCode is set
  /// only when trusted is false, so Result("reuse", true, true) carries no failure code. Mismatch
  /// reasons go in as a string array.
  /// </summary>
  static Dictionary<string, object> Result(string action, bool trusted, bool deploymentTrusted, params string[] mismatch) {
    return new Dictionary<string, object> { { "schema", 1 }, { "trusted", trusted }, { "deploymentTrusted", deploymentTrusted }, { "action", action },
      { "changedFiles", new string[0] }, { "mismatchReasons", mismatch }, { "actualProtocol", 52 }, { "expectedProtocol", 52 },
      { "failureCode", trusted ? null : "TUN_DEPLOYMENT_CHANGED" }, { "failureStage", null }, { "failureTarget", null } };
  }
  /// <summary>
  /// Changes the dictionary in place and returns it, so calls can nest; every holder of that
  /// dictionary sees the change.
  /// </summary>
  static Dictionary<string, object> With(Dictionary<string, object> result, string key, object value) { result[key] = value; return result; }
  static Dictionary<string, object> Reuse() => Result("reuse", true, true);
  /// <summary>
  /// A deployment that differs from the target only in protocol: actualProtocol 50 against the
  /// expected 52, with "protocol" as the single mismatch reason.
  /// </summary>
  static Dictionary<string, object> Update() => With(Result("update", false, true, "protocol"), "actualProtocol", 50);

  /// <summary>
  /// Base for the logging fakes. FailAt names the call that throws Failure, which defaults to an
  /// IOException with a test code.
  /// </summary>
  class Calls { public readonly List<string> List = new List<string>(); public string FailAt; public Exception Failure = new IOException("TUN_TEST_FAILURE");
    /// <summary>
    /// The call is recorded before the throw, so a failing step is always the last entry. Repeated
    /// Transient calls collapse into one, so the expected sequences don't depend on how many
    /// transient files are removed.
    /// </summary>
    protected void Log(string call) { if (call != "Transient" || List.LastOrDefault() != call) List.Add(call); if (call == FailAt) throw Failure; } }

  sealed class Install : Calls, D.IInstallOperations {
    /// <summary>
    /// Each Verify call dequeues the next scripted answer. The install verifies before any change
    /// and again after publishing, so a full run needs two answers.
    /// </summary>
    readonly Queue<Func<Dictionary<string, object>>> verifications; public string Output, Manifest;
    public Install(params Func<Dictionary<string, object>>[] answers) { verifications = new Queue<Func<Dictionary<string, object>>>(answers); }
    public Dictionary<string, object> Verify(string c, string w, string s, int p, Dictionary<string, string> e) { Log("Verify"); return verifications.Dequeue()(); }
    public void RecordVerified(string c, string w, string s, int p, Dictionary<string, string> e, Dictionary<string, object> r) => Log("Record");
    public void Stop() => Log("Stop"); public void BeginDeployment(string codeDir) => Log("Begin"); public void Start() => Log("Start");
    /// <summary>
    /// Only the file name is logged, which keeps the expected sequences free of temporary paths.
    /// </summary>
    public void PublishFile(string source, string destination) => Log("Publish " + Path.GetFileName(destination));
    public void DeleteFile(string codeDir, string path) => Log("Delete " + Path.GetFileName(path));
    public void CodeRootAcl(string codeDir) => Log("CodeAcl"); public void RuntimeAcl(string workDir, string userSid) => Log("RuntimeAcl");
    public void StateAcl(string path, string userSid) => Log("StateAcl"); public void DeleteTransient(string workDir, string path) => Log("Transient");
    public void Register(string codeDir) => Log("Register");

    // The install flow on empty temporary folders, with a prePublishGuard that only logs.
    public Dictionary<string, object> Run(bool start = true) {
      // Only the snapshot folder is created; the work and code folders stay plain paths, since the
      // fake operations never touch them.
      string root = Path.Combine(Path.GetTempPath(), "tdep-" + Guid.NewGuid().ToString("N")), snapshot = Directory.CreateDirectory(Path.Combine(root, "s")).FullName;
      // Console output is captured because the install writes its plan and timing lines there.
      var writer = new StringWriter(); var previous = Console.Out; Console.SetOut(writer);
      // The guard callback adds to List directly rather than through Log, so FailAt cannot make it
      // throw. Its place in the sequence shows when the install calls it.
      try { return D.InstallVerifiedSnapshot(snapshot, Path.Combine(root, "w"), Path.Combine(root, "c"), Sid, 52, new Dictionary<string, string>(), this, start, () => List.Add("Guard")); }
      finally {
        // The manifest is read from the snapshot folder before the temporary tree is removed; it
        // exists only if the install wrote it there.
        Console.SetOut(previous); Output = writer.ToString();
        if (File.Exists(Path.Combine(snapshot, "trusted-files.json"))) Manifest = File.ReadAllText(Path.Combine(snapshot, "trusted-files.json"));
        Directory.Delete(root, true);
      }
    }
  }

  [Fact]
  public void InstallOnFreshMachineRunsEveryStepAndRecordsThePostVerification() {
    // The real verifier's answer where no code folder exists, then a reusable post-verification.
    var ops = new Install(() => ArkTunNativeSecurity.Verify(Path.Combine(Path.GetTempPath(), "tdep-missing"), "w", Sid, 52, new Dictionary<string, string>()), Reuse);
    var result = ops.Run();
    // The service is stopped and the guard runs before Begin. Both ACLs are set, and each allowed
    // file name is deleted because no expected hashes are given. The manifest is then published,
    // and only after Register is the deployment verified again. Record and Start follow the
    // reusable post-verification.
    Assert.Equal("Verify,Stop,Guard,Begin,CodeAcl,RuntimeAcl,Delete tun_elevated_host.ps1,Delete ElbeTec.exe,Delete libspeed.dll,Delete wintun.dll,"
      + "Publish trusted-files.json,StateAcl,Transient,Register,Verify,Record,Start", string.Join(",", ops.List));
    // postverified shows the second Verify answer was the one accepted.
    Assert.Equal(new object[] { "install", true }, new[] { result["deploymentAction"], result["postverified"] });
    var manifest = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(ops.Manifest);
    // JavaScriptSerializer reads JSON integers back as int, so the boxed 1 and 52 compare equal to
    // the manifest values.
    Assert.Equal(new object[] { 1, Sid, 52 }, new[] { manifest["schema"], manifest["userSid"], manifest["protocol"] });
    Assert.Contains("ARK_TUN_DEPLOYMENT_PLAN|{\"action\":\"install\",\"changedFiles\":[]}", ops.Output);
    Assert.Contains("ARK_TUN_DEPLOYMENT_TIMINGS|{\"schema\":1,\"stages\":[{\"stage\":\"existingVerification\"", ops.Output);
  }

  [Fact]
  public void ReuseAndUpdateTouchOnlyWhatTheyMust() {
    // A reusable deployment with start false leaves the service alone: only the verification and
    // its record run.
    var ops = new Install(Reuse);
    Assert.Equal("reuse", ops.Run(false)["deploymentAction"]);
    Assert.Equal("Verify,Record", string.Join(",", ops.List));
    // An update whose only change is the optional library deletes it under the stopped service.
    ops = new Install(() => With(Update(), "changedFiles", new[] { "wintun.dll" }), Reuse);
    ops.Run();
    // Compared with the fresh install, the update skips both ACL steps, StateAcl and Register. It
    // deletes only the listed changed file, since no expected hash names it.
    Assert.Equal("Verify,Stop,Guard,Begin,Delete wintun.dll,Publish trusted-files.json,Transient,Verify,Record,Start", string.Join(",", ops.List));
  }

  /// <summary>
  /// Pre-install answers the install must refuse, each with its code: an update marked trusted, an
  /// update that differs in more than protocol, a changed file outside the allowed names, an
  /// untrusted reuse, an unknown action, changedFiles given as a List instead of an array, and a
  /// fail result whose own failureCode is passed on.
  /// </summary>
  public static IEnumerable<object[]> Refused() {
    yield return new object[] { Result("update", true, true), "TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT" };
    yield return new object[] { Result("update", false, true, "runtimePath"), "TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT" };
    yield return new object[] { With(Update(), "changedFiles", new[] { "evil.dll" }), "TUN_UPDATE_INVALID_CHANGED_FILE" };
    yield return new object[] { Result("reuse", false, true), "TUN_INSTALL_VERIFICATION_PROTOCOL" };
    yield return new object[] { Result("repair", false, false), "TUN_INSTALL_VERIFICATION_PROTOCOL" };
    yield return new object[] { With(Result("install", false, false), "changedFiles", new List<string>()), "TUN_INSTALL_VERIFICATION_PROTOCOL" };
    // The native code 5 comes back as the NativeErrorCode of an inner Win32Exception, and the
    // operation name is attached under ArkTunFailureOperation.
    yield return new object[] { With(With(Result("fail", false, false), "failureCode", "TUN_SCM"), "nativeOsErrorCode", 5), "TUN_SCM" };
  }

  [Theory, MemberData(nameof(Refused))]
  public void RefusedVerificationStopsNothing(Dictionary<string, object> verification, string code) {
    var ops = new Install(() => verification);
    // ThrowsAny also accepts exception types derived from IOException.
    var error = Assert.ThrowsAny<IOException>(() => ops.Run());
    Assert.Equal(code, error.Message);
    // Only the first Verify ran, so no stop, guard or file step happened before the refusal.
    Assert.Equal(new[] { "Verify" }, ops.List);
    if (code == "TUN_SCM") Assert.Equal(new object[] { 5, "verifyService" }, new[] { ((Win32Exception)error.InnerException).NativeErrorCode, error.Data["ArkTunFailureOperation"] });
  }

  [Theory]
  [InlineData(null, "TUN_DEPLOYMENT_POSTVERIFY_ERROR", "postVerification")]
  [InlineData("TUN_UNTRUSTED_FILE_HASH", "TUN_UNTRUSTED_FILE_HASH", null)]
  [InlineData("", "TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL", "postVerification")]
  [InlineData("Record", "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED", "manifest")]
  public void PostVerificationFailureLeavesTheServiceStopped(string post, string code, string stage) {
    // null: the verifier throws; a code: its own untrusted result; "": trusted but no reuse.
    var ops = new Install(() => Result("install", false, false), () => post == null ? throw new IOException("TUN_TEST_FAILURE") : post == "Record" ? Reuse()
      : post == "" ? Result("update", true, true) : With(Result("install", false, false), "failureCode", post)) { FailAt = post == "Record" ? post : null };
    // The first answer is an untrusted install, so the flow reaches the post-verification. FailAt
    // is set only in the Record row, where a reuse answer is followed by a throwing RecordVerified
    // and the stage becomes manifest.
    var error = Assert.Throws<D.PostVerificationException>(() => ops.Run());
    // An untrusted post answer keeps its own failure code and stage. A throwing verifier and a
    // trusted non-reuse answer get codes with stage postVerification. DeploymentAction keeps the
    // pre-install action.
    Assert.Equal(new object[] { "install", code, stage }, new[] { error.DeploymentAction, error.Verification["failureCode"], error.Verification["failureStage"] });
    // Start never runs after a failed post-verification.
    Assert.DoesNotContain("Start", ops.List);
  }

  sealed class Probe : D.IInstallationIdleProbe {
    /// <summary>
    /// Present lists the names that both the host lookup and the marker check treat as found; Asked
    /// records host lookups in call order.
    /// </summary>
    public bool Stopped = true, Throws; public string[] Present = new string[0]; public readonly List<string> Asked = new List<string>();
    public bool ServiceStoppedOrAbsent() => Throws ? throw new IOException("TUN_TEST_FAILURE") : Stopped;
    public bool HostCandidatesAbsent(string name) { Asked.Add(name); return !Present.Contains(name); }
    /// <summary>
    /// The work folder argument is ignored; markers are matched by name only.
    /// </summary>
    public bool MarkerExists(string workDir, string name) => Present.Contains(name);
  }

  [Theory]
  [InlineData(true, null, "idle", "completed")]
  [InlineData(false, null, "serviceNotStopped", "serviceState")]
  [InlineData(true, "SpeedTunService", "nativeHostCandidate", "nativeHostCandidates")]
  [InlineData(true, "pwsh", "legacyShellCandidate", "legacyShellCandidates")]
  [InlineData(true, "host.owner.pid", "markerPresent", "markerHostOwnerPid")]
  [InlineData(true, "arknet.running", "markerPresent", "markerRunning")]
  public void IdleServiceStartsOnlyWithEveryCheckClear(bool stopped, string present, string reason, string stage) {
    var probe = new Probe { Stopped = stopped, Present = present == null ? new string[0] : new[] { present } };
    var diagnostic = new D.InstallationIdleDiagnostic();
    // Each row makes one check fail and expects its reason and stage; only the all-clear row
    // returns true.
    Assert.Equal(reason == "idle", D.InstallationIdle("work", probe, diagnostic));
    var details = diagnostic.Details();
    // idleMarker is compared only in markerPresent rows; elsewhere a missing key reads as null.
    Assert.Equal(new object[] { reason, stage, reason == "markerPresent" ? present : null }, new[] { details["idleReason"], details["idleStage"], details.ContainsKey("idleMarker") ? details["idleMarker"] : null });
    if (reason != "idle") return;
    // When nothing blocks, every host and shell name is asked, in this order.
    Assert.Equal(new[] { "ElbeTec", "RalnebexTunService", "SpeedTunService", "powershell", "pwsh" }, probe.Asked);
    // A failing probe blocks as probeFailed; a supplied shell check replaces the shell probe.
    Assert.False(D.InstallationIdle("work", new Probe { Throws = true }, diagnostic));
    Assert.Equal("probeFailed", diagnostic.Details()["idleReason"]);
    // The supplied shell check returns true, so pwsh being present no longer blocks; a null
    // diagnostic is accepted.
    Assert.True(D.InstallationIdle("work", new Probe { Present = new[] { "pwsh" } }, null, () => true));
  }

  sealed class Upgrade : Calls, D.IControlledInstallUpgradeOperations {
    /// <summary>
    /// Proof is the reason the fake host gives; "idle" lets the upgrade go on.
    /// </summary>
    public Dictionary<string, object> Verification; public string Proof = "idle";
    public Dictionary<string, object> VerifyDeployment() { Log("Verify"); return Verification; }
    public void AssertRegistration() => Log("Registration"); public void BindIdentity(int deployedProtocol) => Log("Bind " + deployedProtocol);
    public string IdleProof() { Log("Proof"); return Proof; }
    public void RecheckBeforeStop() => Log("Recheck"); public void Stop() => Log("Stop"); public void AssertStopped() => Log("Stopped"); public void Dispose() { }
  }

  [Fact]
  public void ControlledUpgradeStopsOnlyAfterTheHostProvesIdle() {
    var ops = new Upgrade { Verification = Reuse() };
    var diagnostic = new D.ControlledInstallUpgradeDiagnostic();
    // A reusable deployment needs no upgrade: the same verification dictionary is returned, and
    // only Verify runs.
    Assert.Same(ops.Verification, D.ControlledInstallUpgrade(ops, 52, diagnostic, false, false));
    Assert.Equal(new object[] { "Verify", "notRequired" }, new object[] { string.Join(",", ops.List), diagnostic.Details()["controlledUpgradeReason"] });
    ops = new Upgrade { Verification = Update() };
    Assert.Null(D.ControlledInstallUpgrade(ops, 52, diagnostic = new D.ControlledInstallUpgradeDiagnostic(), false, false));
    // An update binds to the deployed protocol 50, not the target 52. It stops the service only
    // after the idle proof and the recheck, and a completed upgrade returns null.
    Assert.Equal(new object[] { "Verify,Registration,Bind 50,Proof,Recheck,Stop,Stopped", "completed" }, new object[] { string.Join(",", ops.List), diagnostic.Details()["controlledUpgradeReason"] });
    ops = new Upgrade { Verification = Reuse() };
    // With both flags true, even a reusable deployment goes through registration, binding and the
    // idle proof. It then returns null before the recheck and stop.
    Assert.Null(D.ControlledInstallUpgrade(ops, 52, new D.ControlledInstallUpgradeDiagnostic(), true, true));
    Assert.Equal("Verify,Registration,Bind 52,Proof", string.Join(",", ops.List));
  }

  [Theory]
  [InlineData("userSid", null, "Verify", "untrustedDeployment")]
  [InlineData(null, "activeCore", "Proof", "pendingCommand")]
  [InlineData(null, null, "Recheck", "pendingCommand")]
  [InlineData(null, null, "Stop", "stopFailed")]
  [InlineData(null, null, "Stopped", "postStopBusy")]
  public void ControlledUpgradeDefersWithTheFailingStage(string mismatch, string proof, string last, string reason) {
    // When a row gives no proof reason, FailAt makes the named step throw; in the first row
    // VerifyDeployment itself throws.
    var ops = new Upgrade { Verification = mismatch == null ? Update() : Result("update", false, true, mismatch), Proof = proof ?? "idle", FailAt = proof == null ? last : null };
    // The recheck throws a deferral of its own, whose reason and pending source pass through to
    // the caller and the diagnostic.
    if (last == "Recheck") ops.Failure = new D.ControlledUpgradeDeferredException("pendingCommand", D.ControlledUpgradePendingSource.shellCandidates);
    var diagnostic = new D.ControlledInstallUpgradeDiagnostic();
    Assert.Equal(reason, Assert.Throws<D.ControlledUpgradeDeferredException>(() => D.ControlledInstallUpgrade(ops, 52, diagnostic, false, false)).Reason);
    var details = diagnostic.Details();
    // The last logged call shows where the flow stopped; the pending source appears only in the
    // recheck row.
    Assert.Equal(new object[] { last, reason, last == "Recheck" ? "shellCandidates" : null },
      new[] { ops.List.Last(), details["controlledUpgradeReason"], details.TryGetValue("controlledUpgradePendingSource", out object source) ? source : null });
  }

  [Fact]
  public void IdleProofAcceptsExactlyTheReplyTheHostWrites() {
    // A 64-character nonce; the reply must echo it exactly.
    string nonce = new string('a', 64);
    Func<string, object, string> reply = (key, value) => {
      // Serialized as Host.AnswerInstallationIdle writes it, read back as ExchangeControlledIdleProof does.
      var answer = new Dictionary<string, object> { { "schema", 1 }, { "nonce", nonce }, { "hostPid", 4120 }, { "processStartedUtcTicks", 638000000000000000L }, { "protocol", 52 },
        { "capability", "deployment-lock-v1" }, { "installIdleProof", 1 }, { "allMutationsDeploymentLocked", true }, { "idle", false }, { "reason", "activeCore" } };
      if (key != null) answer[key] = value;
      // Serializing and reading back gives the value types JavaScriptSerializer yields, such as
      // int for hostPid and long for the tick count.
      var json = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 8 };
      // The nonce, host pid 4120, start ticks and protocol 52 must all match the reply; a valid
      // reply returns its reason.
      return D.ValidateControlledIdleProof(json.DeserializeObject(json.Serialize(answer)) as Dictionary<string, object>, nonce, 4120, 638000000000000000L, 52);
    };
    Assert.Equal("activeCore", reply(null, null));
    // Refused replies: another nonce, idle claimed true while a reason is still set, and a null
    // reason.
    foreach (var bad in new Dictionary<string, object> { { "nonce", new string('b', 64) }, { "idle", true }, { "reason", null } })
      Assert.Equal("proofUnavailable", Assert.Throws<D.ControlledUpgradeDeferredException>(() => reply(bad.Key, bad.Value)).Reason);
    // A host that never opens its pipe defers the upgrade too.
    Assert.Equal("proofUnavailable", Assert.Throws<D.ControlledUpgradeDeferredException>(() => D.ExchangeControlledIdleProof(int.MaxValue, 0, 52, nonce)).Reason);
  }

  sealed class Control : D.IUninstallServiceControl {
    public Queue<uint> States; public int StopResult, DeleteResult, Deletes;
    /// <summary>
    /// Dequeues states until one is left, then keeps returning that last state.
    /// </summary>
    public uint QueryState() => States.Count > 1 ? States.Dequeue() : States.Peek();
    /// <summary>
    /// Every stop attempt reports state 3 and returns the scripted result.
    /// </summary>
    public int TryStop(out uint state) { state = 3; return StopResult; }
    public int TryDelete() { Deletes++; return DeleteResult; }
  }

  /// <summary>
  /// States use the Windows service control values: 1 stopped, 3 stop pending, 4 running. Each
  /// row's result code serves for both stop and delete.
  /// </summary>
  [Theory]
  [InlineData(false, new uint[] { 4, 3, 1 }, 0, null)]
  [InlineData(false, new uint[] { 4 }, 1062, null)]
  [InlineData(false, new uint[] { 3 }, 0, "TUN_UNINSTALL_STOP_TIMEOUT")]
  [InlineData(false, new uint[] { 4 }, 1061, "1061")]
  [InlineData(false, new uint[] { 4 }, 5, "5")]
  [InlineData(true, new uint[] { 1 }, 1072, null)]
  [InlineData(true, new uint[] { 1 }, 5, "5")]
  [InlineData(true, new uint[] { 4 }, 0, "TUN_UNINSTALL_SERVICE_CHANGED")]
  public void UninstallStopsOrRemovesTheService(bool remove, uint[] states, int result, string failure) {
    var control = new Control { States = new Queue<uint>(states), StopResult = result, DeleteResult = result };
    // Success rows wait up to 20000 ms. Failure rows use 0, so a service stuck at 3 times out at
    // once.
    Action run = () => D.ExecuteUninstallServiceControl(control, remove, failure == null ? 20000 : 0, 0);
    if (failure == null) run();
    else { var error = Assert.ThrowsAny<Exception>(run); Assert.Equal(failure, (error as Win32Exception)?.NativeErrorCode.ToString() ?? error.Message); }
    // Delete is tried only when removing a service that reads as stopped. A running service on
    // remove is refused as changed, without a delete.
    Assert.Equal(remove && states[0] == 1 ? 1 : 0, control.Deletes);
  }

  sealed class Steps : Calls, D.ILegacyServiceReplacement, D.IFlatServiceRelocation {
    public void Prepare() => Log("Prepare"); public void Restore() => Log("Restore"); public void Retire() => Log("Retire"); public void Commit() => Log("Commit");
  }

  [Theory]
  [InlineData(false, null, "Prepare,Install,Retire")]
  [InlineData(false, "Install", "Prepare,Install,Restore")]
  [InlineData(false, "Retire", "Prepare,Install,Retire")]
  [InlineData(true, null, "Prepare,Install,Commit")]
  [InlineData(true, "Commit", "Prepare,Install,Commit,Restore")]
  public void LegacyReplacementAndFlatRelocationRollBackAFailedInstall(bool flat, string failAt, string calls) {
    var steps = new Steps { FailAt = failAt };
    // install returns 7, which every passing run must return.
    Func<int> install = () => { steps.List.Add("Install"); if (failAt == "Install") throw steps.Failure; return 7; };
    Func<int> run = () => flat ? D.InstallRelocatingFlat(steps, install) : D.InstallReplacingLegacy(steps, install);
    // The original exception object is rethrown, not wrapped.
    if (failAt == null) Assert.Equal(7, run()); else Assert.Same(steps.Failure, Assert.Throws<IOException>(() => run()));
    // Legacy replacement restores only when the install fails, and a failing Retire propagates
    // without a restore. Flat relocation commits after the install and restores when Commit fails.
    Assert.Equal(calls, string.Join(",", steps.List));
    if (flat || failAt != "Install") return;
    // A rollback that fails as well keeps both failures.
    var both = Assert.Throws<IOException>(() => D.InstallReplacingLegacy<int>(new Steps { FailAt = "Restore" }, () => throw new IOException("TUN_TEST_FAILURE")));
    Assert.Equal("TUN_LEGACY_SERVICE_ROLLBACK_FAILED", both.Message);
    Assert.Equal(2, ((AggregateException)both.InnerException).InnerExceptions.Count);
  }

  class Shells : D.IInstallationShellInspector {
    /// <summary>
    /// Ids receives a running call counter, so a test can change the enumeration between passes.
    /// </summary>
    public Func<int, string, int[]> Ids; public string Classification = "noLegacyEvidence"; int calls;
    public int[] ProcessIds(string shell) => Ids(calls++, shell);
    public Dictionary<string, object> Inspect(int pid, string shell) => new Dictionary<string, object> { { "pid", pid }, { "classification", Classification },
      { "imageIdentity", "systemPowerShell" }, { "tokenIdentity", "user" }, { "coreModule", "notObserved" } };
  }
  sealed class ProofShells : Shells, D.IInstallationShellProofInspector {
    public int Confirmed, Released;
    /// <summary>
    /// Every shell is excluded by a proof whose confirm and release calls are counted.
    /// </summary>
    public D.ShellIdentityObservation InspectWithProof(int pid, string shell) => new D.ShellIdentityObservation { Excluded = true, Diagnostic = Inspect(pid, shell),
      ConfirmIdentity = () => Confirmed++, ReleaseIdentity = () => Released++ };
  }

  [Fact]
  public void ShellInspectionGivesItsVerdictFromStableIdentities() {
    // This machine runs no PowerShell, so the job's own inspection has nothing to block on.
    var report = D.InspectInstallationShells();
    Assert.Equal(new object[] { "safeToContinue", "noCandidates" }, new[] { report["verdict"], report["reason"] });
    // Only pwsh lists a process, pid 7.
    Func<int, string, int[]> one = (call, shell) => shell == "pwsh" ? new[] { 7 } : new int[0];
    var proofs = new ProofShells { Ids = one };
    var verdict = D.ObserveInstallationShells(proofs, "test");
    // With a proof, the single shell is excluded as a non-privileged token, and its identity is
    // confirmed and released exactly once.
    Assert.Equal(new object[] { "safeToContinue", "nonPrivilegedPrimaryToken", 1, 1 }, new object[] { verdict.Verdict, verdict.Reason, proofs.Confirmed, proofs.Released });
    // Without identity proofs a shell is never excluded.
    verdict = D.ObserveInstallationShells(new Shells { Ids = one }, "test");
    // Without a proof the shell stays unknown, and the result does not allow continuing even under
    // the legacy fence.
    Assert.Equal(new object[] { "unknown", "candidateUnknown", false }, new object[] { verdict.Verdict, verdict.Reason, verdict.SafeWithLegacyFence });
    verdict = D.ObserveInstallationShells(new Shells { Ids = one, Classification = "legacyHostCandidate" }, "test");
    // A legacyHostCandidate classification blocks outright.
    Assert.Equal(new[] { "blocked", "legacyHostCandidate" }, new[] { verdict.Verdict, verdict.Reason });
    // The first two enumerations list pid 7 and later ones list nothing, so the repeated pass sees
    // a different set.
    verdict = D.ObserveInstallationShells(new Shells { Ids = (call, shell) => call < 2 ? one(call, shell) : new int[0] }, "test");
    Assert.Equal(new[] { "unknown", "changedEnumeration" }, new[] { verdict.Verdict, verdict.Reason });
    // A pid listed under both shell names leaves the enumeration unavailable.
    verdict = D.ObserveInstallationShells(new ProofShells { Ids = (call, shell) => new[] { 7 } }, "test");
    Assert.Equal(new object[] { "unknown", "enumerationUnavailable", false }, new object[] { verdict.Verdict, verdict.Reason, verdict.EnumerationComplete });
  }

  [Theory]
  [InlineData(true, false, false, true, true, true, false, "Uncertain")]
  [InlineData(true, true, true, true, true, true, false, "Retire")]
  [InlineData(true, false, false, false, false, false, true, "Restore")]
  [InlineData(false, true, true, true, false, true, false, "Restore")]
  [InlineData(false, true, true, true, false, true, true, "Uncertain")]
  public void LegacyMigrationRecoveryRetiresOnlyAVerifiedTakeover(bool original, bool disabled, bool stopped, bool exists, bool verified, bool currentStopped, bool hadCurrent, string expected) {
    // Only the row with every condition true and no earlier current service retires. An original
    // still enabled and running leaves the state uncertain. With the current service missing, the
    // classifier restores. An unverified current service is restored unless one existed before,
    // which makes the state uncertain.
    Assert.Equal(expected, D.ClassifyLegacyMigration(original, disabled, stopped, exists, verified, currentStopped, hadCurrent).ToString());
  }

  [Fact]
  public void FlatMigrationAndRepairBaselinesAreClassified() {
    Func<bool, bool, bool, bool, D.FlatMigrationRecovery> flat = D.ClassifyFlatMigration; Func<bool, int, string> baseline = D.BrandedBaselineForProtocol;
    // Five combinations of the four flags give Uncertain, Restore, Commit, Uncertain, Restore;
    // only one of them commits.
    Assert.Equal("Uncertain,Restore,Commit,Uncertain,Restore", string.Join(",", flat(true, true, true, true),
      flat(true, false, false, false), flat(false, true, true, false), flat(false, true, false, false), flat(false, true, false, true)));
    // The baseline name comes from the protocol, with a "previous" prefix when the flag is set;
    // the flag with protocol 51 has no baseline.
    Assert.Equal(new[] { "previousBranded50", "branded50", "branded51", null }, new[] { baseline(true, 50), baseline(false, 50), baseline(false, 51), baseline(true, 51) });
    // branded51 counts as a branded baseline, shared48 does not.
    Assert.Equal(new[] { true, false }, new[] { "branded51", "shared48" }.Select(D.IsBrandedBaseline));
  }

  [Theory]
  [InlineData("powershell.exe|-NoProfile|-File|C:\\t\\setup.ps1", true, "file", false)]
  [InlineData("powershell|-nop|-noni|-ep|Bypass|-c|Get-Date", true, "command", false)]
  [InlineData("cmd.exe|-File|x.ps1", false, "unavailable", false)]
  [InlineData("powershell.exe|-File|C:\\x\\tun_elevated_host.ps1", false, "file", true)]
  [InlineData("powershell.exe|-wd|C:\\ProgramData\\Melvania\\ElbeTec|-c|x", false, "interactive", true)]
  [InlineData("powershell.exe|-enc|JgAgAEUAbABiAGUAVABlAGMALgBlAHgAZQA=", false, "encodedCommand", true)]
  public void ShellInvocationIsClassified(string line, bool accepted, string invocation, bool legacy) {
    var diagnostic = new D.ShellIdentityDiagnostic();
    // The command line is split into arguments, with powershell.exe as the expected image; any
    // other image is unavailable. Abbreviated flags such as -nop and -ep are understood. A known
    // host script, a -wd under ProgramData and an encoded command are each refused and marked as
    // legacy.
    Assert.Equal(accepted, D.ClassifyShellInvocation(line.Split('|'), "powershell.exe", diagnostic));
    Assert.Equal(new object[] { invocation, legacy }, new object[] { diagnostic.Invocation, diagnostic.LegacyDetected });
  }

  [Theory]
  [InlineData(".\\setup.ps1", true, false)]
  [InlineData("C:\\Users\\me\\setup.ps1", true, true)]
  [InlineData("C:\\a\\..\\b.ps1", false, true)]
  [InlineData("sub\\setup.ps1", false, false)]
  [InlineData("setup.txt", false, false)]
  public void CleanInstallAdmitsOnlyAPlainScriptUnderASystemShell(string script, bool clean, bool fenced) {
    Func<bool, D.ShellIdentityDiagnostic> diagnostic = profile => new D.ShellIdentityDiagnostic { Token = "system", Image = "systemPowerShell", Module = "notObserved", NoProfile = !profile, Invocation = "file", ScriptPath = script };
    // CleanFileInvocation admits a dot-relative or absolute .ps1 path but not a path with .., a
    // bare subfolder path or another extension. Only the absolute paths are fence candidates.
    // Loading the profile makes both checks false.
    Assert.Equal(new[] { clean, fenced, false, false }, new[] { D.CleanFileInvocation(diagnostic(false)), D.LegacyFenceShellCandidate(diagnostic(false)), D.CleanFileInvocation(diagnostic(true)), D.LegacyFenceShellCandidate(diagnostic(true)) });
  }

  [Fact]
  public void ExpectedFilesAndVerificationShapesAreStrict() {
    string hash = new string('0', 64);
    // All three allowed names with lowercase 64-digit hashes pass. In the cases below, a set
    // without libspeed.dll, a name in upper case and an upper-case hash are each refused, while
    // wintun.dll may be left out.
    D.ValidateExpected(new Dictionary<string, string> { { "ElbeTec.exe", hash }, { "libspeed.dll", hash }, { "wintun.dll", hash } }, 52);
    // The install walks the allowed names as written, so a name in another case would be deleted.
    foreach (var expected in new[] { new Dictionary<string, string> { { "ElbeTec.exe", hash } },
        new Dictionary<string, string> { { "ElbeTec.exe", hash }, { "libspeed.dll", hash }, { "WINTUN.DLL", hash } },
        new Dictionary<string, string> { { "ElbeTec.exe", hash }, { "libspeed.dll", new string('A', 64) } } })
      Assert.Equal("TUN_INSTALL_INPUT_INVALID", Assert.Throws<IOException>(() => D.ValidateExpected(expected, 52)).Message);
    // actualProtocol boxed as long instead of int is not accepted for reuse, so field types must
    // match what the serializer produces.
    Assert.False(D.VerifiedForReuse(With(Reuse(), "actualProtocol", 52L), 52));
    // A running deployment may differ from the target only in protocol.
    Assert.True(D.ControlledDeploymentEligible(Update(), 52));
    // Besides the protocol, no other difference qualifies: not a second mismatch reason, not a
    // deployed protocol above the target, and not an install action with a path mismatch.
    Assert.False(D.ControlledDeploymentEligible(Result("update", false, true, "protocol", "userSid"), 52) || D.ControlledDeploymentEligible(With(Update(), "actualProtocol", 53), 52)
      || D.ControlledDeploymentEligible(Result("install", false, true, "runtimePath"), 52));
  }

  [Fact]
  public void ReadinessWithoutASealFallsBackOnlyWhenAllowed() {
    string code = Path.Combine(Path.GetTempPath(), "tdep-missing");
    // With no readiness seal and fallback off, the check fails in readiness mode. With fallback
    // on, it runs the full verification, which reports the missing deployment as an install.
    var readiness = ArkTunNativeSecurity.VerifyReadiness(code, "w", Sid, 52, new Dictionary<string, string>(), false);
    Assert.Equal(new object[] { "fail", "TUN_VERIFICATION_READINESS_UNAVAILABLE", "readiness" }, new[] { readiness["action"], readiness["failureCode"], readiness["verificationMode"] });
    var full = ArkTunNativeSecurity.VerifyReadiness(code, "w", Sid, 52, new Dictionary<string, string>(), true);
    Assert.Equal(new object[] { "install", "TUN_DEPLOYMENT_MISSING", "full" }, new[] { full["action"], full["failureCode"], full["verificationMode"] });
  }
}
