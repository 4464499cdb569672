/*
 * Starts the native tunnel host and prepares installation upgrades. ArkTunNativeHost.Run builds a
 * Host and returns the int its Run gives back. PreparedInstallation implements
 * IPreparedInstallation by building small step objects (IdleCheckStep, RecordVerifiedStep,
 * UpgradeStep) that point back at it, so every step reads the same workDir, codeDir, userSid,
 * protocol, expected values and idle diagnostic. The runtime-migration upgrade runs under the
 * "installationControlledUpgrade" timing, and deferrals raised by the controlled upgrade itself
 * are rethrown as InstallPreparationDeferredException with the diagnostic's details. The remaining
 * declarations are interfaces, enums and interop-shaped structs for the wider deployment code.
 */
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

public static class ArkTunNativeHost {
  /// <summary>
  /// A new Host is built on every call. ensureSystemStackFirewall is passed through unchanged and
  /// is null when the caller omits it.
  /// </summary>
  public static int Run(string workDir, string codeDir, int protocol, System.Action ensureSystemStackFirewall = null) {
    return new ArkTunHostImplementation.Host(workDir, codeDir, protocol, ensureSystemStackFirewall).Run();
  }
}
#pragma warning restore 618


public static partial class ArkTunNativeDeployment {
  internal interface IInstallOperations {
    Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected);
    void RecordVerified(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult);
    void Stop(); void BeginDeployment(string codeDir); void Start();
    void PublishFile(string source, string destination); void DeleteFile(string codeDir, string path);
    void CodeRootAcl(string codeDir); void RuntimeAcl(string workDir, string userSid); void StateAcl(string path, string userSid);
    void DeleteTransient(string workDir, string path); void Register(string codeDir);
  }
  internal enum ControlledUpgradePendingSource { shellCandidates, hostCommandMarker, hostIdleProof }
  private struct ControlledServiceStatus {
    public uint Type; public uint State; public uint Accepted; public uint Win32Exit;
    public uint SpecificExit; public uint Checkpoint; public uint WaitHint; public uint ProcessId; public uint Flags;
  }
  private struct ControlledProcessBasic {
    public IntPtr Exit; public IntPtr Peb; public IntPtr Affinity;
    public IntPtr Priority; public IntPtr ProcessId; public IntPtr ParentId;
  }

  private sealed partial class PreparedInstallation {
    /// <summary>
    /// Returns at once unless NeedsRuntimeMigration reports that the verification calls for
    /// migration; otherwise all the work runs inside the timed delegate.
    /// </summary>
    internal void UpgradeForRuntimeMigration(Dictionary<string, object> verification) {
      if (!ArkTunNativeDeployment.NeedsRuntimeMigration(verification)) return;
      timings.Run("installationControlledUpgrade", delegate () {
        var probe = new ArkTunNativeDeployment.NativeInstallationIdleProbe(
          "installationControlledUpgrade", false);
        // When the service is already stopped or absent, no upgrade runs. The code then only
        // requires that no native host candidates remain and that shell candidates are excluded.
        // Its "postStopBusy" throw sits outside the try below, so it leaves as
        // ControlledUpgradeDeferredException and is not converted.
        if (probe.ServiceStoppedOrAbsent()) {
          if (!ArkTunNativeDeployment.InstallationNativeCandidatesAbsent(probe) ||
              !ArkTunNativeDeployment.InstallationShellCandidatesExcluded(probe)) {
            throw new ArkTunNativeDeployment.ControlledUpgradeDeferredException("postStopBusy", null);
          }
          return;
        }
        // This diagnostic is fresh for this call, and only its details go into the converted
        // exception.
        var diagnostic = new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic();
        // The using block disposes the upgrade operations when the delegate exits, whether it
        // returns or throws.
        using (var upgrade = new ArkTunNativeDeployment.NativeControlledInstallUpgradeOperations(
          workDir, codeDir, userSid, protocol, expected, null, null, null, false, false, null)) {
          try {
            var completed = ArkTunNativeDeployment.ControlledInstallUpgrade(
              upgrade, protocol, diagnostic, false, false);
            // Only a null result counts as success here. Any returned dictionary is treated as a
            // "serviceChanged" deferral, which the catch just below then converts.
            if (completed != null) {
              throw new ArkTunNativeDeployment.ControlledUpgradeDeferredException("serviceChanged", null);
            }
          } catch (ArkTunNativeDeployment.ControlledUpgradeDeferredException) {
            throw new ArkTunNativeDeployment.InstallPreparationDeferredException(diagnostic.Details());
          }
        }
      });
    }
  }

  /// <summary>
  /// The creator must set installation before calling CheckIdle. idle is written only by CheckIdle.
  /// </summary>
  private sealed class IdleCheckStep {
    public bool idle;
    public ArkTunNativeDeployment.PreparedInstallation installation;
    internal void CheckIdle() {
      // The recheck callback is chosen in this order: clean.Recheck if clean is set, else
      // shellFence.ExcludesShells if shellFence is set, else null. For example, with clean null
      // and shellFence set, the fence lambda is passed. Both lambdas capture installation, so they
      // read its fields when InstallationIdle invokes them.
      idle = ArkTunNativeDeployment.InstallationIdle(
          installation.workDir,
          new ArkTunNativeDeployment.NativeInstallationIdleProbe(),
          installation.idleDiagnostic,
          installation.clean == null
            ? installation.shellFence == null
              ? null
              : (Func<bool>)(() => installation.shellFence.ExcludesShells("installationIdleCheck"))
            : (Func<bool>)(() => installation.clean.Recheck("installationIdleCheck")));
        // A non-idle result never comes back as false; it throws, so a normal return always leaves
        // idle true.
        if (!idle) {
          throw new ArkTunNativeDeployment.InstallPreparationDeferredException(installation.idleDiagnostic.Details());
        }
    }
  }

  private sealed class RecordVerifiedStep {
    public Dictionary<string, object> reusable;
    public ArkTunNativeDeployment.IdleCheckStep idleStep;
    /// <summary>
    /// reusable is passed as the verified result, and it stays null if the creator never assigned
    /// it.
    /// </summary>
    internal void MarkVerified() {
      ArkTunNativeSecurity.MarkVerifiedManifest(
        idleStep.installation.codeDir, idleStep.installation.workDir, idleStep.installation.userSid, idleStep.installation.protocol, idleStep.installation.expected, reusable);
    }
  }

  private sealed class UpgradeStep {
    public ArkTunNativeDeployment.NativeControlledInstallUpgradeOperations operations;
    public ArkTunNativeDeployment.RecordVerifiedStep recordStep;
    /// <summary>
    /// Unlike UpgradeForRuntimeMigration, this call uses the installation's shared
    /// idleDiagnostic.ControlledUpgrade, so its details stay on the installation.
    /// </summary>
    internal Dictionary<string, object> Upgrade() {
      return ArkTunNativeDeployment.ControlledInstallUpgrade(
        operations, recordStep.idleStep.installation.protocol, recordStep.idleStep.installation.idleDiagnostic.ControlledUpgrade,
        false, false);
    }
  }

  /// <summary>
  /// The steps of InstallPreparedSnapshot that ArkTunNativeSecurity runs: the closure classes
  /// above, bound to that call's values, timings and idle diagnostic.
  /// </summary>
  internal interface IPreparedInstallation {
    bool Idle(); Dictionary<string, object> Upgrade(IControlledInstallUpgradeOperations operations);
    void Record(Dictionary<string, object> reusable); void MigrateRuntime(Dictionary<string, object> verification);
  }
  private sealed partial class PreparedInstallation : IPreparedInstallation {
    public DeploymentTimings timings; public string workDir, codeDir, userSid; public int protocol; public Dictionary<string, string> expected;
    public InstallationIdleDiagnostic idleDiagnostic; public CleanInstallShellScope clean; public LegacySpeedShellFence shellFence;
    /// <summary>
    /// Because CheckIdle throws when the installation is not idle, this method returns only true.
    /// </summary>
    public bool Idle() { var check = new IdleCheckStep { installation = this }; check.CheckIdle(); return check.idle; }
    /// <summary>
    /// The cast needs the native operations type, and any other implementation fails with
    /// InvalidCastException. The record and idle steps built here only carry the installation
    /// reference; no idle check or recording runs.
    /// </summary>
    public Dictionary<string, object> Upgrade(IControlledInstallUpgradeOperations operations) { return new UpgradeStep { operations = (NativeControlledInstallUpgradeOperations)operations, recordStep = new RecordVerifiedStep { idleStep = new IdleCheckStep { installation = this } } }.Upgrade(); }
    /// <summary>
    /// The idle step is built only to reach the installation's fields; no idle check runs before
    /// recording.
    /// </summary>
    public void Record(Dictionary<string, object> reusable) { new RecordVerifiedStep { reusable = reusable, idleStep = new IdleCheckStep { installation = this } }.MarkVerified(); }
    public void MigrateRuntime(Dictionary<string, object> verification) { UpgradeForRuntimeMigration(verification); }
  }

  internal enum InstallationIdleReason {
    idle, deploymentLock, serviceNotStopped,
    nativeHostCandidate, legacyShellCandidate, markerPresent, probeFailed
  }

  /// <summary>
  /// Sequential layout with Unicode strings: the field order and types fix the marshalled layout,
  /// so reordering or retyping a field changes what is read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct ServiceConfig {
    public uint Type, Start, Error;
    public IntPtr Binary, Group;
    public uint Tag;
    public IntPtr Dependencies, Account, DisplayName;
  }
  /// <summary>
  /// This has seven fields and ends at WaitHint, whereas ControlledServiceStatus also carries
  /// ProcessId and Flags; the two are not interchangeable.
  /// </summary>
  private struct ServiceStatus {
    public uint Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint;
  }
  internal interface IInstallationIdleProbe {
    bool ServiceStoppedOrAbsent();
    bool HostCandidatesAbsent(string processName);
    bool MarkerExists(string workDir, string name);
  }
  internal interface IInstallationShellInspector {
    int[] ProcessIds(string shell);
    Dictionary<string, object> Inspect(int pid, string shell);
  }
  internal interface IInstallationShellProofInspector : IInstallationShellInspector {
    ShellIdentityObservation InspectWithProof(int pid, string shell);
  }
  private struct ShellTokenGroup { internal IntPtr Sid; internal uint Attributes; }
  /// <summary>
  /// Only the first group entry is declared; any further entries would sit in memory after First,
  /// and Count gives how many there are.
  /// </summary>
  private struct ShellTokenGroups { internal uint Count; internal ShellTokenGroup First; }
  private struct ShellTokenStatistics {
    internal long TokenId, AuthenticationId, ExpirationTime;
    internal int TokenType, ImpersonationLevel;
    internal uint DynamicCharged, DynamicAvailable, GroupCount, PrivilegeCount;
    internal long ModifiedId;
  }

  /// <summary>
  /// The 64-bit file size is (SizeHigh &lt;&lt; 32) | SizeLow. For example, SizeHigh 1 and SizeLow
  /// 0 give 4294967296 bytes. IndexHigh and IndexLow combine the same way.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct OrphanFileInfo {
    internal uint Attributes;
    internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
    internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
  }
  internal enum LegacyMigrationRecovery { Restore, Retire, Uncertain }
  internal enum FlatMigrationRecovery { Restore, Commit, Uncertain }
  internal interface IUninstallServiceControl {
    uint QueryState();
    int TryStop(out uint state);
    int TryDelete();
  }
  internal interface ILegacyServiceReplacement {
    void Prepare();
    void Restore();
    void Retire();
  }
  internal interface IFlatServiceRelocation {
    void Prepare();
    void Commit();
    void Restore();
  }
  internal interface IControlledInstallUpgradeOperations : IDisposable {
    Dictionary<string, object> VerifyDeployment();
    void AssertRegistration();
    void BindIdentity(int deployedProtocol);
    string IdleProof();
    void RecheckBeforeStop();
    void Stop();
    void AssertStopped();
  }

  /// <summary>
  /// Flat | Nested gives 3 and means both are registered. Missing is 0, meaning neither flag is
  /// set.
  /// </summary>
  [Flags]
  private enum SpeedRegistration { Missing = 0, Flat = 1, Nested = 2 }
  /// <summary>
  /// Describe shares Migrate's value 0, so the two compare equal and a switch cannot tell them
  /// apart.
  /// </summary>
  private enum SpeedVisit { Migrate, Inspect, Clean, Describe = Migrate }
  /// <summary>
  /// Length and Maximum are ushort, so each is capped at 65535.
  /// </summary>
  private struct AuxiliaryUnicode {
    internal ushort Length, Maximum;
    internal IntPtr Buffer;
  }
}
