using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Verifies deployments against their manifest, sets and checks the ACLs of the code, runtime and
/// state folders, and keeps the deployment's records in the code directory's "-Staging" sibling,
/// which carries the code ACL. Files are read through handles that do not follow links and are
/// validated as ArkTunRuntimeIO validates its own.
/// </summary>
internal static class ArkTunNativeSecurity {
  private const uint FileReadAttributes = 0x80, GenericRead = 0x80000000, DeleteAccess = 0x00010000;
  private const uint FileShareRead = 1, FileShareAll = 7, OpenExisting = 3, OpenAlways = 4;
  private const uint FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000;
  private const int FileDispositionInfo = 4, MaximumEntries = 50000, MaximumManifestBytes = 65536, MaximumRecordBytes = 1048576;
  internal const string ManifestName = "trusted-files.json", PendingName = "deployment.pending", SealName = "verified-manifest.json";
  private const string LegacyMigrationName = "legacy-migration.json", FlatMigrationName = "flat-migration.json";
  private const string BrandedCleanupName = "branded-cleanup.json", SpeedCleanupName = "speed-cleanup.json", BrandedRepairName = "branded-repair.json";
  /// <summary>
  /// Administrators owns every object; LocalSystem and Administrators get full control, inherited
  /// by folders and files. Each ACL below adds its readers to this.
  /// </summary>
  private const string AdministratorsOnly = "O:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref byte deleteFile, uint size);

  private sealed class Manifest {
    internal string UserSid, RuntimePath;
    internal int Protocol;
    internal readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// PinParents lists the folder first and its ancestors after it, so the leaf is released first.
  /// </summary>
  private sealed class Pins : IDisposable {
    private readonly List<SafeFileHandle> handles;
    internal Pins(List<SafeFileHandle> value) { handles = value; }
    public void Dispose() { foreach (SafeFileHandle handle in handles) handle.Dispose(); }
  }

  /// <summary>
  /// Opens the object itself, never a link's target, and rejects it unless it is of the expected
  /// kind, not a reparse point, a single-link file, and reached by no other route than path.
  /// </summary>
  private static SafeFileHandle Open(string path, uint access, uint share, bool directory, uint disposition = OpenExisting) {
    SafeFileHandle handle = CreateFile(path, access, share, IntPtr.Zero, disposition, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
    try {
      if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
      ArkTunRuntimeIO.ValidateHandle(handle, ArkTunNativeDeployment.Full(path), directory);
      return handle;
    } catch { handle.Dispose(); throw; }
  }

  /// <summary>
  /// Strict UTF-8 without a byte order mark, refused above limit bytes.
  /// </summary>
  private static string ReadText(string path, int limit) {
    using (FileStream stream = new FileStream(Open(path, GenericRead, FileShareRead, false), FileAccess.Read)) {
      if (stream.Length > limit) throw new IOException("TUN_UNTRUSTED_RECORD_SIZE");
      using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false)) return reader.ReadToEnd();
    }
  }

  /// <summary>
  /// The new content goes to a temporary name beside path and is then moved into place, so path
  /// holds the whole old file or the whole new one. Without replace an existing path makes the
  /// move fail.
  /// </summary>
  private static void WriteNew(string path, Action<FileStream> write, bool replace) {
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { write(stream); stream.Flush(true); }
      if (replace && File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }

  /// <summary>
  /// SHA-256 as 64 lowercase hex digits: the form of the expected hashes, the manifest and the
  /// receipts, which all compare ordinally.
  /// </summary>
  internal static string Hash(string path) {
    using (FileStream stream = new FileStream(Open(path, GenericRead, FileShareRead, false), FileAccess.Read)) return Hash(stream);
  }
  private static string Hash(Stream stream) {
    using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// Lists root and everything below it, a folder before its contents, without entering links:
  /// any reparse point throws. A file root lists itself. Like Removal and Cleanup it stops at
  /// 50000 entries.
  /// </summary>
  private static List<FileSystemInfo> Tree(string root) {
    List<FileSystemInfo> items = new List<FileSystemInfo> { File.Exists(root) ? (FileSystemInfo)new FileInfo(root) : new DirectoryInfo(root) };
    for (int index = 0; index < items.Count; index++) {
      if ((items[index].Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("TUN_UNTRUSTED_REPARSE_POINT");
      DirectoryInfo directory = items[index] as DirectoryInfo;
      if (directory != null) items.AddRange(directory.EnumerateFileSystemInfos());
      if (items.Count > MaximumEntries) throw new IOException("TUN_DEPLOYMENT_TREE_LIMIT");
    }
    return items;
  }

  /// <summary>
  /// A missing path passes, parent included, since callers check existence afterwards. An existing
  /// one must not be a reparse point and must not be reached through one.
  /// </summary>
  internal static void AssertNoReparse(string path) {
    FileAttributes attributes;
    try { attributes = File.GetAttributes(path); }
    catch (FileNotFoundException) { return; }
    catch (DirectoryNotFoundException) { return; }
    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("TUN_UNTRUSTED_REPARSE_POINT");
    Open(path, FileReadAttributes, FileShareAll, (attributes & FileAttributes.Directory) != 0).Dispose();
  }

  /// <summary>
  /// An existing directory that is not a reparse point and is reached by no other route. Not
  /// recursive.
  /// </summary>
  internal static void AssertPlainDirectory(string path) { Open(path, FileReadAttributes, FileShareAll, true).Dispose(); }

  /// <summary>
  /// Old product folders are inspected or deleted only as plain directories. Their ACLs are
  /// checked by AssertAcl where callers need it.
  /// </summary>
  internal static void AssertRetiredDirectory(string path) { AssertPlainDirectory(path); }

  private static CommonObjectSecurity Security(string path) {
    return Directory.Exists(path) ? (CommonObjectSecurity)Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner) : File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
  }

  /// <summary>
  /// The uninstall cleanup's rule: a trusted owner, and no allow rule that applies to the object
  /// and lets anyone untrusted delete it, change its permissions or take it over, or write it
  /// unless it is an ancestor. A given userSid counts as trusted too. The failure carries
  /// ArkAclFailure, so callers can tell a foreign ACL from other errors.
  /// </summary>
  internal static void AssertAcl(string path, bool ancestor, string userSid) {
    CommonObjectSecurity security = Security(path);
    Predicate<string> trusted = sid => ArkUninstallCleanupImplementation.Cleanup.TrustedSid(sid) || sid == userSid;
    string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
    if (!trusted(owner)) throw AclFailure(path, "owner", owner);
    FileSystemRights mask = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (ancestor ? 0 : FileSystemRights.Write);
    foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
      if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (rule.FileSystemRights & mask) != 0 && !trusted(rule.IdentityReference.Value)) throw AclFailure(path, "rule", rule.IdentityReference.Value);
    }
  }
  private static IOException AclFailure(string path, string reason, string identity) {
    IOException failure = new IOException("TUN_UNTRUSTED_PERMISSIONS");
    failure.Data["ArkAclFailure"] = "reason=" + reason + ";identity=" + identity + ";path=" + path;
    return failure;
  }

  private static byte[] Descriptor(string sddl) {
    RawSecurityDescriptor descriptor = new RawSecurityDescriptor(sddl);
    byte[] value = new byte[descriptor.BinaryLength];
    descriptor.GetBinaryForm(value, 0);
    return value;
  }

  /// <summary>
  /// Creates a missing root folder and sets the protected ACL through ArkTunRuntimeIO.ApplyAcl,
  /// as PrepareStateFile does, on root alone or on every object of its tree. Files get the ACL
  /// without the inheritance flags.
  /// </summary>
  private static void ApplyAcl(string root, string sddl, bool tree) {
    ArkTunDeploymentDetails.Run("directoryEnsure", delegate { if (!File.Exists(root)) Directory.CreateDirectory(root); });
    byte[] folder = null, file = null;
    ArkTunDeploymentDetails.Run("aclBuild", delegate { folder = Descriptor(sddl); file = Descriptor(sddl.Replace("OICI", "")); });
    List<FileSystemInfo> items = tree ? ArkTunDeploymentDetails.Run("treeTraversal", delegate { return Tree(root); }) : new List<FileSystemInfo> { new DirectoryInfo(root) };
    foreach (FileSystemInfo item in items) ArkTunRuntimeIO.ApplyAcl(root, item.FullName, item is DirectoryInfo ? folder : file);
  }

  /// <summary>
  /// Users may read and run the code but change nothing.
  /// </summary>
  internal static void SetCodeRootAcl(string path) { ApplyAcl(path, AdministratorsOnly + "(A;OICI;0x1200a9;;;BU)", true); }

  /// <summary>
  /// The snapshot and each of its files, or a single file about to be published, get the code ACL
  /// explicitly, so published files carry it.
  /// </summary>
  internal static void SetCodeAcl(string path) { SetCodeRootAcl(path); }

  /// <summary>
  /// The user may modify the runtime tree. A sharing violation surfaces as Win32 error 32 from
  /// ApplyAcl, which ApplyRuntimeAclWithRetry retries.
  /// </summary>
  internal static void SetRuntimeAcl(string workDir, string userSid) {
    ArkTunNativeDeployment.ValidateSid(userSid);
    ApplyAcl(workDir, AdministratorsOnly + "(A;OICI;0x1301bf;;;" + userSid + ")", true);
  }

  /// <summary>
  /// The user may read the state folder and create files in the folder itself, so it can drop a
  /// file that PrepareStateFile then locks.
  /// </summary>
  internal static void SetStateAcl(string stateDir, string userSid) {
    ArkTunNativeDeployment.ValidateSid(userSid);
    ApplyAcl(stateDir, AdministratorsOnly + "(A;OICI;0x1200a9;;;" + userSid + ")(A;;0x2;;;" + userSid + ")", false);
  }

  private static T Field<T>(Dictionary<string, object> value, string key) {
    object item;
    if (value == null || !value.TryGetValue(key, out item) || !(item is T)) throw new IOException("TUN_UNTRUSTED_MANIFEST");
    return (T)item;
  }

  /// <summary>
  /// Exactly the five keys PublishManifest writes, with a valid user SID and plain file names that
  /// map to lowercase SHA-256 hex digits.
  /// </summary>
  private static Manifest ReadManifest(string path) {
    if (!File.Exists(path)) throw new IOException("TUN_DEPLOYMENT_MANIFEST_MISSING");
    Dictionary<string, object> value = null;
    try { value = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes, RecursionLimit = 4 }.DeserializeObject(ReadText(path, MaximumManifestBytes)) as Dictionary<string, object>; }
    catch (ArgumentException) { } catch (InvalidOperationException) { }
    if (value == null || value.Count != 5 || Field<int>(value, "schema") != 1) throw new IOException("TUN_UNTRUSTED_MANIFEST");
    Manifest manifest = new Manifest { UserSid = Field<string>(value, "userSid"), RuntimePath = Field<string>(value, "runtimePath"), Protocol = Field<int>(value, "protocol") };
    ArkTunNativeDeployment.ValidateSid(manifest.UserSid);
    foreach (KeyValuePair<string, object> file in Field<Dictionary<string, object>>(value, "files")) {
      string hash = file.Value as string;
      if (!Regex.IsMatch(file.Key, @"\A[A-Za-z0-9_-][A-Za-z0-9_.-]*\z") || string.Equals(file.Key, ManifestName, StringComparison.OrdinalIgnoreCase) || hash == null || !Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z") || manifest.Files.ContainsKey(file.Key)) throw new IOException("TUN_UNTRUSTED_MANIFEST");
      manifest.Files.Add(file.Key, hash);
    }
    return manifest;
  }

  /// <summary>
  /// Names the stage and target before running it, so a failure is reported against them, and
  /// records its duration either way.
  /// </summary>
  private static T Stage<T>(Dictionary<string, object> result, string name, string target, Func<T> check) {
    result["failureStage"] = name; result["failureTarget"] = target;
    Stopwatch timer = Stopwatch.StartNew();
    try { return check(); } finally { ((Dictionary<string, object>)result["stageDurationsMs"])[name] = timer.ElapsedMilliseconds; }
  }
  private static void Stage(Dictionary<string, object> result, string name, string target, Action check) { Stage<int>(result, name, target, delegate { check(); return 0; }); }

  /// <summary>
  /// The code directory holds only its manifest, the files it lists with their hashes, and
  /// state; nothing in it is a link, and its ACLs admit no untrusted writer. Untrusted findings
  /// throw a TUN_ code.
  /// </summary>
  private static Manifest CheckCode(string codeDir, Dictionary<string, object> result) {
    string manifestPath = Path.Combine(codeDir, ManifestName), state = Path.Combine(codeDir, "state");
    Stage(result, "codeTree", codeDir, delegate {
      if (!Directory.Exists(codeDir)) throw new IOException("TUN_DEPLOYMENT_MISSING");
      AssertNoReparse(codeDir); Tree(codeDir);
      foreach (string directory in Directory.GetDirectories(codeDir)) if (!string.Equals(Path.GetFileName(directory), "state", StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_FILE");
    });
    Manifest manifest = Stage(result, "manifest", manifestPath, delegate { return ReadManifest(manifestPath); });
    result["actualProtocol"] = manifest.Protocol;
    Stage(result, "fileHashes", codeDir, delegate {
      foreach (string path in Directory.GetFiles(codeDir)) if (!string.Equals(Path.GetFileName(path), ManifestName, StringComparison.OrdinalIgnoreCase) && !manifest.Files.ContainsKey(Path.GetFileName(path))) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_FILE");
      foreach (KeyValuePair<string, string> file in manifest.Files) {
        string path = Path.Combine(codeDir, file.Key);
        if (!File.Exists(path) || Hash(path) != file.Value) throw new IOException("TUN_UNTRUSTED_FILE_HASH");
      }
    });
    Stage(result, "codeAcl", codeDir, delegate {
      AssertAcl(codeDir, false, null); AssertAcl(manifestPath, false, null);
      foreach (string name in manifest.Files.Keys) AssertAcl(Path.Combine(codeDir, name), false, null);
      if (Directory.Exists(state)) AssertAcl(state, false, manifest.UserSid);
    });
    return manifest;
  }

  /// <summary>
  /// The service named after the image the manifest lists must run that image from codeDir as its
  /// own LocalSystem process.
  /// </summary>
  private static void AssertRegistration(string codeDir, Manifest manifest) {
    string image = Array.Find(new[] { ArkTunNativeDeployment.ServiceExe, ArkTunNativeDeployment.LegacySharedServiceExe, ArkTunNativeDeployment.LegacyServiceExe }, manifest.Files.ContainsKey);
    if (image == null) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_FILE");
    ArkTunNativeDeployment.AssertServiceRegistration(codeDir, Path.GetFileNameWithoutExtension(image), image);
  }

  /// <summary>
  /// Names whose expected hash the manifest does not hold, then manifest names not expected. Empty
  /// when nothing is expected.
  /// </summary>
  private static List<string> Changed(Dictionary<string, string> expected, Manifest manifest) {
    List<string> changed = new List<string>();
    foreach (KeyValuePair<string, string> file in expected) {
      string hash;
      if (manifest == null || !manifest.Files.TryGetValue(file.Key, out hash) || hash != file.Value) changed.Add(file.Key);
    }
    if (manifest != null && expected.Count != 0) foreach (string name in manifest.Files.Keys) if (!expected.ContainsKey(name)) changed.Add(name);
    return changed;
  }

  /// <summary>
  /// A fresh result of the shape every verifier returns, with nothing found yet.
  /// </summary>
  private static Dictionary<string, object> NewResult(string codeDir, int protocol, string mode) {
    Dictionary<string, object> result = ArkTunNativeDeployment.PostVerificationFailure(codeDir, protocol, null);
    result["action"] = "install"; result["failureStage"] = null; result["failureTarget"] = null; result["verificationMode"] = mode;
    return result;
  }

  /// <summary>
  /// Needs only a user's rights, so --verify runs unelevated. Nothing installed, or a deployment
  /// its own manifest does not vouch for, gives "install"; I/O, access and service manager errors
  /// give "fail", and a registration whose image lies elsewhere is marked "serviceBinary".
  /// deploymentTrusted holds when the deployment is intact by its own manifest; it is reused only
  /// when protocol, user, runtime path and any expected hashes match too, and updated in place
  /// when only protocol or files differ.
  /// </summary>
  internal static Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected) {
    Dictionary<string, object> result = NewResult(codeDir, protocol, "full");
    Manifest manifest = null; bool intrinsic = false;
    try {
      manifest = CheckCode(codeDir, result);
      string runtime = manifest.RuntimePath, sid = manifest.UserSid;
      Stage(result, "runtimeTree", runtime, delegate {
        if (!Directory.Exists(runtime)) throw new IOException("TUN_RUNTIME_MISSING");
        AssertNoReparse(runtime); Tree(runtime);
      });
      Stage(result, "runtimeAcl", runtime, delegate {
        AssertAcl(runtime, false, sid);
        // The manifest's user must hold the Modify right SetRuntimeAcl grants.
        foreach (FileSystemAccessRule rule in Security(runtime).GetAccessRules(true, true, typeof(SecurityIdentifier))) if (rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Value == sid && (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify) return;
        throw new IOException("TUN_UNTRUSTED_RUNTIME_ACL");
      });
      Stage(result, "scm", codeDir, delegate { AssertRegistration(codeDir, manifest); });
      intrinsic = true; result["failureStage"] = null; result["failureTarget"] = null;
    } catch (Exception error) {
      int code = ArkTunDeploymentDetails.Win32Code(error);
      bool tunCode = error is IOException && error.Message.StartsWith("TUN_", StringComparison.Ordinal);
      result["failureCode"] = code == 1060 ? "TUN_SERVICE_NOT_REGISTERED" : tunCode ? error.Message : "TUN_DEPLOYMENT_VERIFICATION_FAILED";
      if (!(tunCode && error.Message != "TUN_UNTRUSTED_SERVICE_PATH" || code == 1060 && Equals(result["failureStage"], "scm"))) {
        result["action"] = "fail";
        if (code != 0) result["nativeOsErrorCode"] = code;
        if (error.Message == "TUN_UNTRUSTED_SERVICE_PATH") result["nativeFailureStage"] = "serviceBinary";
      }
    }
    List<string> mismatch = new List<string>(), changed = Changed(expected, manifest);
    if (manifest != null) {
      if (manifest.Protocol != protocol) mismatch.Add("protocol");
      if (manifest.UserSid != userSid) mismatch.Add("userSid");
      if (!ArkTunNativeDeployment.SameMigrationPath(manifest.RuntimePath, workDir)) mismatch.Add("runtimePath");
    }
    bool trusted = intrinsic && mismatch.Count == 0 && changed.Count == 0;
    result["trusted"] = trusted; result["deploymentTrusted"] = intrinsic;
    result["mismatchReasons"] = mismatch.ToArray(); result["changedFiles"] = changed.ToArray();
    if (trusted) result["action"] = "reuse";
    else if (intrinsic) {
      result["action"] = mismatch.Contains("userSid") || mismatch.Contains("runtimePath") ? "install" : "update";
      result["failureCode"] = "TUN_DEPLOYMENT_CHANGED"; result["failureStage"] = "manifest"; result["failureTarget"] = Path.Combine(codeDir, ManifestName);
    }
    return result;
  }

  /// <summary>
  /// What MarkVerifiedManifest records: the manifest's hash, the arguments it was verified for,
  /// and the size and times of every listed file.
  /// </summary>
  private static string Seal(string codeDir, string workDir, string userSid, int protocol, out Manifest manifest) {
    string manifestPath = Path.Combine(codeDir, ManifestName);
    manifest = ReadManifest(manifestPath);
    Dictionary<string, object> files = new Dictionary<string, object>();
    foreach (string name in manifest.Files.Keys) {
      FileInfo file = new FileInfo(Path.Combine(codeDir, name));
      files[name] = file.Length + ":" + file.CreationTimeUtc.Ticks + ":" + file.LastWriteTimeUtc.Ticks;
    }
    return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "schema", 1 }, { "manifest", Hash(manifestPath) }, { "userSid", userSid }, { "runtimePath", workDir }, { "protocol", protocol }, { "files", files } });
  }

  /// <summary>
  /// A seal that still matches, with no deployment pending and the service registered, stands for
  /// a full verification. Otherwise autoFullVerification runs Verify, and without it the result is
  /// a failure.
  /// </summary>
  internal static Dictionary<string, object> VerifyReadiness(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, bool autoFullVerification) {
    Dictionary<string, object> result = NewResult(codeDir, protocol, "readiness");
    try {
      Manifest manifest;
      string seal = DeploymentPending(codeDir) ? null : ReadRecord(codeDir, SealName);
      if (seal != null && seal == Seal(codeDir, workDir, userSid, protocol, out manifest) && Changed(expected, manifest).Count == 0) {
        AssertRegistration(codeDir, manifest);
        result["actualProtocol"] = protocol; result["trusted"] = true; result["deploymentTrusted"] = true; result["action"] = "reuse";
        return result;
      }
    } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (Win32Exception) { }
    if (autoFullVerification) return Verify(codeDir, workDir, userSid, protocol, expected);
    result["action"] = "fail"; result["failureCode"] = "TUN_VERIFICATION_READINESS_UNAVAILABLE"; result["failureStage"] = "manifest"; result["failureTarget"] = codeDir;
    return result;
  }

  /// <summary>
  /// Records the seal of a full verification fit for reuse and ends the pending deployment. The
  /// ACLs are asserted again, so a foreign ACL fails with its ArkAclFailure marker.
  /// </summary>
  internal static void MarkVerifiedManifest(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult) {
    object mode;
    if (!ArkTunNativeDeployment.VerifiedForReuse(verifiedResult, protocol) || !verifiedResult.TryGetValue("verificationMode", out mode) || !Equals(mode, "full")) throw new IOException("TUN_DEPLOYMENT_VERIFICATION_UNTRUSTED");
    AssertAcl(codeDir, false, null); AssertAcl(Path.Combine(codeDir, ManifestName), false, null);
    Manifest manifest;
    string seal = Seal(codeDir, workDir, userSid, protocol, out manifest);
    if (Changed(expected, manifest).Count != 0) throw new IOException("TUN_DEPLOYMENT_CHANGED");
    WriteRecord(codeDir, SealName, seal, true);
    ClearRecord(codeDir, PendingName);
  }

  /// <summary>
  /// The deployment is intact by its own manifest, and with a workDir the manifest's runtime is
  /// that one; otherwise the runtime has not been migrated.
  /// </summary>
  internal static void AssertTrustedManifest(string codeDir, string workDir = null) { TrustedManifest(codeDir, workDir); }
  internal static string ReadTrustedManifestUserSid(string codeDir, string workDir) { return TrustedManifest(codeDir, workDir).UserSid; }
  private static Manifest TrustedManifest(string codeDir, string workDir) {
    Manifest manifest = CheckCode(codeDir, NewResult(codeDir, 0, "full"));
    if (workDir != null && !ArkTunNativeDeployment.SameMigrationPath(manifest.RuntimePath, workDir)) throw new IOException("TUN_DEPLOYMENT_MIGRATION_REQUIRED");
    return manifest;
  }

  /// <summary>
  /// The host has already confined requested to codeDir's core library; that file's full path,
  /// the one the host pinned, is handed to LoadLibraryEx only when an intact manifest lists it.
  /// Its hash is read with read sharing, beside the host's pin.
  /// </summary>
  internal static string ResolveTrustedLibrary(string requested, string codeDir) {
    if (!TrustedManifest(codeDir, null).Files.ContainsKey(ArkTunNativeDeployment.CoreLibrary)) throw new IOException("TUN_UNTRUSTED_LIBRARY_MANIFEST");
    return Path.Combine(codeDir, ArkTunNativeDeployment.CoreLibrary);
  }

  private static string RecordPath(string codeDir, string name) { return Path.Combine(ArkTunNativeDeployment.Full(codeDir) + "-Staging", name); }
  private static string ReadRecord(string codeDir, string name) {
    string path = RecordPath(codeDir, name);
    return File.Exists(path) ? ReadText(path, MaximumRecordBytes) : null;
  }
  private static void WriteRecord(string codeDir, string name, string text, bool replace) {
    string path = RecordPath(codeDir, name), root = Path.GetDirectoryName(path);
    if (!Directory.Exists(root)) SetCodeRootAcl(root);
    AssertPlainDirectory(root); AssertNoReparse(path);
    WriteNew(path, delegate (FileStream stream) { byte[] bytes = new UTF8Encoding(false).GetBytes(text); stream.Write(bytes, 0, bytes.Length); }, replace);
  }
  private static void ClearRecord(string codeDir, string name) {
    string path = RecordPath(codeDir, name);
    AssertNoReparse(path);
    if (File.Exists(path)) File.Delete(path);
  }

  /// <summary>
  /// The marker the retired-files cleanup removes. MarkVerifiedManifest clears it, since a
  /// recorded verification ends the deployment.
  /// </summary>
  internal static void BeginDeployment(string codeDir) {
    WriteRecord(codeDir, PendingName, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "schema", 1 }, { "startedAtUtc", DateTime.UtcNow.ToString("O") } }), true);
  }
  internal static bool DeploymentPending(string codeDir) { return codeDir != null && ReadRecord(codeDir, PendingName) != null; }

  // Checkpoints and receipts are JSON text, parsed by their callers; null means absent.
  internal static string ReadLegacyMigration(string codeDir) { return ReadRecord(codeDir, LegacyMigrationName); }
  /// <summary>
  /// Without replace, an existing checkpoint makes the write fail instead of being overwritten.
  /// </summary>
  internal static void WriteLegacyMigration(string codeDir, string json, bool replace) { WriteRecord(codeDir, LegacyMigrationName, json, replace); }
  internal static void ClearLegacyMigration(string codeDir) { ClearRecord(codeDir, LegacyMigrationName); }
  internal static string ReadFlatMigration(string codeDir) { return ReadRecord(codeDir, FlatMigrationName); }
  internal static void WriteFlatMigration(string codeDir, string json) { WriteRecord(codeDir, FlatMigrationName, json, false); }
  internal static void ClearFlatMigration(string codeDir) { ClearRecord(codeDir, FlatMigrationName); }
  internal static string ReadBrandedCleanup(string codeDir) { return ReadRecord(codeDir, BrandedCleanupName); }
  internal static void SaveBrandedCleanup(string codeDir, string json) { WriteRecord(codeDir, BrandedCleanupName, json, true); }
  internal static void ClearBrandedCleanup(string codeDir) { ClearRecord(codeDir, BrandedCleanupName); }
  internal static string ReadBrandedRepair(string codeDir) { return ReadRecord(codeDir, BrandedRepairName); }
  internal static void WriteBrandedRepair(string codeDir, string json) { WriteRecord(codeDir, BrandedRepairName, json, false); }
  internal static void ClearBrandedRepair(string codeDir) { ClearRecord(codeDir, BrandedRepairName); }
  internal static string ReadSpeedCleanup(string codeDir) { return ReadRecord(codeDir, SpeedCleanupName); }
  internal static void SaveSpeedCleanup(string codeDir, string json) { WriteRecord(codeDir, SpeedCleanupName, json, true); }
  internal static void ClearSpeedCleanup(string codeDir) { ClearRecord(codeDir, SpeedCleanupName); }
  // The names come from ScopedCacheReceiptName, which validates the SID in them.
  internal static string ReadCacheReceipt(string codeDir, string name) { return ReadRecord(codeDir, name); }
  internal static void SaveCacheReceipt(string codeDir, string name, string json) { WriteRecord(codeDir, name, json, true); }
  internal static void ClearCacheReceipt(string codeDir, string name) { ClearRecord(codeDir, name); }

  /// <summary>
  /// Holds every folder from path up to the drive root, validated and without delete sharing, so
  /// none can be renamed, removed or swapped for a link until the result is disposed. The identity
  /// is the final pinned path.
  /// </summary>
  internal static IDisposable PinSpeedDirectory(string path, out string identity) {
    identity = ArkTunNativeDeployment.Full(path);
    return new Pins(ArkTunRuntimeIO.PinParents(identity));
  }

  /// <summary>
  /// Holds the lock file exclusively. Only a migration creates a missing one; otherwise a missing
  /// lock gives null, and a busy one throws.
  /// </summary>
  internal static IDisposable LockSpeedCheckpoint(string lockPath, bool migrate) {
    if (!migrate && !File.Exists(lockPath)) return null;
    return Open(lockPath, GenericRead, 0, false, migrate ? OpenAlways : OpenExisting);
  }

  /// <summary>
  /// Hashes the source through one validated handle that keeps writers out, and returns null when
  /// it is missing or differs from expectedHash. The same handle then copies a missing target, and
  /// deletes the source once any required copy in target hashes the same. Returns the hash.
  /// </summary>
  internal static string VisitSpeedFile(string source, string target, bool copyMissing, string expectedHash, bool delete, bool requireTargetCopy) {
    if (!File.Exists(source)) return null;
    using (FileStream stream = new FileStream(Open(source, GenericRead | (delete ? DeleteAccess : 0), FileShareRead, false), FileAccess.Read)) {
      string hash = Hash(stream);
      if (expectedHash != null && hash != expectedHash) return null;
      if (copyMissing && target != null && !File.Exists(target)) { stream.Position = 0; WriteNew(target, stream.CopyTo, false); }
      if (requireTargetCopy && target != null && (!File.Exists(target) || Hash(target) != hash)) return null;
      byte deleteFile = 1;
      if (delete && !SetFileInformationByHandle(stream.SafeFileHandle, FileDispositionInfo, ref deleteFile, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
      return hash;
    }
  }

  /// <summary>
  /// The removal's empty-directory check, once the folder still has the recorded identity.
  /// </summary>
  internal static bool VisitEmptySpeedDirectory(string path, string identity, bool clean) {
    string pinned;
    using (PinSpeedDirectory(path, out pinned)) if (pinned != identity) return false;
    return new ArkUninstallProductData.Removal(200, 10000).InspectOrDeleteEmptyDirectory(path, clean);
  }

  // InstallPreparedSnapshot's steps run in Service.cs's closure classes, against its own timings
  // and idle diagnostic.
  /// <summary>
  /// Throws InstallPreparationDeferredException when the installation is busy.
  /// </summary>
  internal static bool IsInstallationIdle(ArkTunNativeDeployment.IPreparedInstallation installation) { return installation.Idle(); }
  /// <summary>
  /// Non-null is a verification fit for reuse.
  /// </summary>
  internal static Dictionary<string, object> UpgradeForInstall(ArkTunNativeDeployment.IPreparedInstallation installation, ArkTunNativeDeployment.IControlledInstallUpgradeOperations operations) { return installation.Upgrade(operations); }
  /// <summary>
  /// Records a trusted result. The untrusted "install" result handed to beforeReinstall is never
  /// recorded; it only passes the runtime-migration gate.
  /// </summary>
  internal static void SealVerifiedInstallation(ArkTunNativeDeployment.IPreparedInstallation installation, Dictionary<string, object> verification) {
    object trusted;
    if (verification.TryGetValue("trusted", out trusted) && Equals(trusted, true)) installation.Record(verification); else installation.MigrateRuntime(verification);
  }
  /// <summary>
  /// The idle check again, before anything is published.
  /// </summary>
  internal static void PrepareInstallationForGuard(ArkTunNativeDeployment.IPreparedInstallation installation) { installation.Idle(); }
}
