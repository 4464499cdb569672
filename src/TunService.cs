/*
 * Gathers network-conflict facts for a TUN service helper, reads its JSON request from standard
 * input, reports stage progress on standard error, and fixes the install directory layout. Probe
 * validates a caller SID, then reads that user's proxy values and every adapter's addresses
 * through an ISource. It returns either a result dictionary or a failure dictionary naming the
 * stage that threw, and EncodeResult turns either into ASCII JSON. ReadRequest runs its read,
 * decode and parse steps through ArkTunNativeProgress.Measure, so each stage writes start and
 * finish lines when progress is enabled. ArkTunNativePaths builds its directory fields once, from
 * known-folder lookups, on first use of the class.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public static class ArkUninstallCleanup {
    public static int Run() {
        // A fresh Cleanup object is created for each call, so no cleanup state carries over
        // between runs.
        return new ArkUninstallCleanupImplementation.Cleanup().Run();
    }
}

public static class ArkAccelerationConflictProbe {
    /// <summary>
    /// Both stage durations start at zero, so a failure before a stage runs still reports that
    /// stage, with 0.
    /// </summary>
    private static Dictionary<string, object> Timings() {
        return new Dictionary<string, object>(2) {
            { "registry", 0L }, { "adapters", 0L }
        };
    }

    public static string EncodeResult(Dictionary<string, object> result) {
        // JavaScriptSerializer throws when output would exceed MaxJsonLength, so a result longer
        // than 131072 characters fails here instead of being truncated.
        string json = new JavaScriptSerializer { MaxJsonLength = 131072 }.Serialize(result);
        // Non-ASCII characters are written as \uXXXX escapes.
        StringBuilder builder = new StringBuilder(json.Length);
        foreach (char character in json) {
            if (character > '\u007f') builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            else builder.Append(character);
        }
        return builder.ToString();
    }

    public static Dictionary<string, object> Failure(Exception error, string stage) {
        return Failure(error, stage, Timings());
    }

    private static Dictionary<string, object> Failure(Exception error, string stage,
        Dictionary<string, object> timings) {
        // Only the exception's type name and HResult are reported, never its message; the code is
        // eight uppercase hex digits of the two's-complement value, so HResult -2147024809 becomes
        // "0x80070057".
        return new Dictionary<string, object> {
            { "error", new Dictionary<string, object> { { "stage", stage },
            { "type", error.GetType().Name }, { "code",
            "0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) } } },
            { "stageDurationsMs", timings }
        };
    }

    private static void ValidateSid(string userSid) {
        // Accepts only the two listed prefixes followed by exactly four numeric parts, e.g.
        // S-1-5-21-1-2-3-1001, and rejects S-1-5-18; because the SID later names a subkey under
        // HKEY_USERS, this also keeps backslashes out of it.
        if (userSid == null || !Regex.IsMatch(userSid,
            "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$"))
            throw new IOException("TUN_INVALID_CALLER_SID");
        // The object is discarded; the call only makes a SID that matches the pattern but that
        // SecurityIdentifier cannot parse throw here.
        new SecurityIdentifier(userSid);
    }

    private static int ProxyEnabled(object value) {
        if (value == null) return 0;
        // A blank string counts as disabled.
        string text = value as string;
        if (text != null && text.Trim().Length == 0) return 0;
        // Multi-value registry data is rejected.
        if (value is Array) throw new InvalidDataException("TUN_CONFLICT_PROXY_VALUE_INVALID");
        // A DWORD arrives as an int and passes through; a string such as "1" converts to 1, while
        // "yes" throws FormatException, which Probe reports as a registry-stage failure.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private static string PacUrl(object value) {
        if (value == null) return "";
        if (value is Array) throw new InvalidDataException("TUN_CONFLICT_PROXY_VALUE_INVALID");
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static string FormatAddress(AddressRecord value) {
        if (value == null || value.Address == null) throw new InvalidDataException("TUN_CONFLICT_ADDRESS_INVALID");
        String formatted = value.Address.ToString();
        if (value.Address.AddressFamily == AddressFamily.InterNetwork) {
            // An IPv4 address must come with a mask; IPv6 addresses skip this check and never get
            // a prefix.
            if (value.Mask == null) throw new InvalidDataException("TUN_CONFLICT_MASK_MISSING");
            // Only IPv4 addresses with a /30 mask carry a prefix suffix.
            if (value.Mask.ToString() == "255.255.255.252") formatted += "/30";
        }
        return formatted;
    }

    public static Dictionary<string, object> Probe(string userSid) {
        return Probe(userSid, new SystemSource());
    }

    /// <summary>
    /// Every exception inside the try becomes a failure dictionary, so callers tell success from
    /// failure by the "error" key.
    /// </summary>
    public static Dictionary<string, object> Probe(string userSid, ISource source) {
        Dictionary<string, object> timings = Timings();
        Stopwatch timer = new Stopwatch();
        // The stage variable is advanced before each step so the catch block knows where the
        // exception came from; a SID rejected by ValidateSid reports stage "caller" with both
        // durations still 0.
        string stage = "caller";
        try {
            ValidateSid(userSid);
            stage = "registry";
            timer.Restart();
            ProxySettings settings = source.ReadRegistry(userSid);
            if (settings == null) throw new InvalidDataException("TUN_CONFLICT_PROXY_INVALID");
            bool proxyEnabled = ProxyEnabled(settings.Enabled) != 0;
            string pacUrl = PacUrl(settings.Pac);
            timings[stage] = timer.ElapsedMilliseconds;

            stage = "adapters";
            timer.Restart();
            List<object> adapters = new List<object>();
            // ReadAdapters is consumed lazily, so the system queries behind it run, and can fail,
            // inside the adapters stage and its timing.
            foreach (AdapterRecord adapter in source.ReadAdapters()) {
                // One incomplete adapter record fails the whole probe rather than being skipped.
                if (adapter == null || adapter.Name == null || adapter.Description == null ||
                    adapter.Type == null || adapter.Status == null || adapter.Addresses == null)
                    throw new InvalidDataException("TUN_CONFLICT_ADAPTER_INVALID");
                List<string> addresses = new List<string>();
                foreach (AddressRecord address in adapter.Addresses) {
                    addresses.Add(FormatAddress(address));
                }
                adapters.Add(new Dictionary<string, object> {
                    { "name", adapter.Name }, { "description", adapter.Description },
                    { "type", adapter.Type }, { "status", adapter.Status },
                    { "addresses", addresses.ToArray() }
                });
            }
            timings[stage] = timer.ElapsedMilliseconds;

            return new Dictionary<string, object> {
                { "proxyEnabled", proxyEnabled }, { "pacUrl", pacUrl },
                { "adapters", adapters.ToArray() }, { "stageDurationsMs", timings }
            };
        } catch (Exception error) {
            // Records the time spent in the failed stage, e.g. a bad Status after 4 ms gives
            // adapters: 4 beside the finished registry figure; a "caller" failure has no timer to
            // read.
            if (stage == "registry" || stage == "adapters") timings[stage] = timer.ElapsedMilliseconds;
            return Failure(error, stage, timings);
        }
    }

    /// <summary>
    /// Enabled and Pac stay untyped so ProxyEnabled and PacUrl can reject multi-value data and
    /// convert the rest.
    /// </summary>
    public sealed class ProxySettings { public Object Enabled; public Object Pac; }
    public sealed class AddressRecord { public IPAddress Address; public IPAddress Mask; }
    public sealed class AdapterRecord {
        public String Name; public String Description; public String Type; public String Status;
        public IEnumerable<AddressRecord> Addresses;
    }

    /// <summary>
    /// Reads the live registry and network stack; Probe also accepts any other ISource that
    /// supplies fixed data.
    /// </summary>
    private sealed class SystemSource : ISource {
        public ProxySettings ReadRegistry(string userSid) {
            using (RegistryKey user = Registry.Users.OpenSubKey(userSid, false)) {
                // A SID with no hive under HKEY_USERS is an error, but a hive without the Internet
                // Settings key yields empty settings, which Probe reports as proxy off and an
                // empty PAC URL.
                if (user == null) throw new IOException("TUN_CONFLICT_USER_HIVE_MISSING");
                using (RegistryKey key = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false)) {
                    if (key == null) return new ProxySettings();
                    return new ProxySettings {
                        Enabled = key.GetValue("ProxyEnable", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        Pac = key.GetValue("AutoConfigURL", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                    };
                }
            }
        }

        public IEnumerable<AdapterRecord> ReadAdapters() {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                List<AddressRecord> addresses = new List<AddressRecord>();
                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses) {
                    addresses.Add(new AddressRecord {
                        Address = unicast.Address,
                        Mask = unicast.Address.AddressFamily == AddressFamily.InterNetwork ? unicast.IPv4Mask : null
                    });
                }
                yield return new AdapterRecord {
                    Name = networkInterface.Name, Description = networkInterface.Description,
                    Type = networkInterface.NetworkInterfaceType.ToString(), Status = networkInterface.OperationalStatus.ToString(),
                    Addresses = addresses
                };
            }
        }
    }

    public interface ISource {
        ProxySettings ReadRegistry(string userSid);
        IEnumerable<AdapterRecord> ReadAdapters();
    }
}

/// <summary>
/// Writes at most 32 progress lines per instance to standard error, and only when constructed with
/// enabled set to true.
/// </summary>
public sealed class ArkTunNativeProgress {
    private readonly bool enabled;
    private int sequence;

    public ArkTunNativeProgress(bool enabled) {
        this.enabled = enabled;
    }

    public static bool SupportsOperation(string operation) {
        // Matching is an ordinal, case-sensitive comparison against the listed option strings;
        // anything else, including null, is unsupported.
        if (operation == null) return false;
        switch (operation) {
            case "--inspect-installation-shells":
            case "--register-uninstall":
            case "--start-idle-service":
            case "--unregister-uninstall":
            case "--uninstall-stop-service":
            case "--uninstall-remove-service":
            case "--uninstall-stop-processes":
            case "--uninstall":
            case "--probe-conflicts":
            case "--prepare-install":
            case "--running-adapter":
            case "--verify":
            case "--verify-legacy":
            case "--prepare-state":
            case "--start-service":
            case "--process-alive":
            case "--install":
            case "--verify-protected-repair-baseline":
            case "--commit-protected-repair":
            case "--rollback-protected-repair":
            case "--inspect-adapters":
            case "--capture-adapters":
                return true;
            default:
                return false;
        }
    }

    private static bool SupportsStage(string stage) {
        // An unknown stage is ignored rather than emitted.
        return stage == "entrypoint" || stage == "inputRead" || stage == "inputDecode" ||
            stage == "inputParse" || stage == "operationDispatch" || stage == "shellIdentityInspection";
    }

    private void Emit(string stage, string status, long durationMs) {
        if (!enabled || !SupportsStage(stage)) return;
        try {
            // Only lines that pass the checks above consume sequence numbers, and Interlocked
            // keeps them unique across threads; a line looks like
            // ARK_TUN_NATIVE_PROGRESS|1|3|inputRead|success|12.
            int next = Interlocked.Increment(ref sequence);
            // Past 32, calls still increment the counter but write nothing, so a long run cannot
            // flood standard error.
            if (next > 32) return;
            if (durationMs < 0) durationMs = 0;
            if (durationMs > 600000) durationMs = 600000;
            Console.Error.WriteLine("ARK_TUN_NATIVE_PROGRESS|1|" + next.ToString(CultureInfo.InvariantCulture)
                + "|" + stage + "|" + status + "|" + durationMs.ToString(CultureInfo.InvariantCulture));
        } catch {
            // Diagnostics must not change command exit-code behavior.
        }
    }

    public T Measure<T>(string stage, Func<T> action) {
        Stopwatch timer = Stopwatch.StartNew();
        Emit(stage, "start", 0);
        bool succeeded = false;
        // An exception from action leaves succeeded false, so the finally writes "failed" and the
        // exception still propagates.
        try { T result = action(); succeeded = true; return result; }
        finally { Emit(stage, succeeded ? "success" : "failed", timer.ElapsedMilliseconds); }
    }

    public int MeasureExitCode(string stage, Func<int> action) {
        Stopwatch timer = Stopwatch.StartNew();
        Emit(stage, "start", 0);
        bool succeeded = false;
        try {
            int code = action();
            // A nonzero exit code is reported as "failed" even without an exception; the code
            // itself is returned unchanged.
            succeeded = code == 0;
            return code;
        } finally { Emit(stage, succeeded ? "success" : "failed", timer.ElapsedMilliseconds); }
    }
}

public static class ArkTunNativeInput {
    private const int MaximumInputBytes = 131072;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int identifier);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(IntPtr handle, [Out] byte[] buffer,
        uint count, out uint read, IntPtr overlapped);

    private static byte[] ReadBytes(bool boundedFrame) {
        IntPtr handle = GetStdHandle(-10);
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new IOException("TUN_NATIVE_INPUT_HANDLE_INVALID");
        // A bounded frame is read one byte at a time so reading stops exactly at the first newline
        // and no later byte is taken from the pipe; otherwise 4096-byte chunks are read until end
        // of input.
        byte[] chunk = new byte[boundedFrame ? 1 : 4096];
        using (MemoryStream bytes = new MemoryStream()) {
            while (true) {
                uint read;
                // Standard input is read through its handle, not Console.In.
                if (!ReadFile(handle, chunk, (uint)chunk.Length, out read, IntPtr.Zero)) {
                    int error = Marshal.GetLastWin32Error();
                    // A broken pipe or end of file ends the input.
                    if (error == 109 || error == 38) break;
                    throw new Win32Exception(error);
                }
                if (read == 0) break;
                // The newline byte ends the frame and is not stored; an empty line therefore
                // yields zero bytes, which later fails as empty input.
                if (boundedFrame && chunk[0] == 10) break;
                // The running total is checked before each write, so exactly 131072 bytes is
                // accepted and one more byte throws.
                if (read > (uint)chunk.Length || bytes.Length + read > MaximumInputBytes) throw new IOException("TUN_NATIVE_INPUT_LIMIT");
                bytes.Write(chunk, 0, (int)read);
            }
            return bytes.ToArray();
        }
    }

    public static T ReadRequest<T>(bool boundedFrame, JavaScriptSerializer json, ArkTunNativeProgress progress) where T : class {
        // Each step is wrapped in Measure, so a failure is reported under that step's own stage
        // name before the exception leaves ReadRequest.
        byte[] bytes = progress.Measure("inputRead", delegate { return ReadBytes(boundedFrame); });
        string text = progress.Measure("inputDecode", delegate {
            string decoded;
            // The throwing decoder turns any invalid UTF-8 sequence into an error instead of
            // replacement characters.
            try { decoded = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new IOException("TUN_NATIVE_INPUT_ENCODING_INVALID"); }
            // A leading byte order mark is dropped.
            if (decoded.Length > 0 && decoded[0] == '\ufeff') decoded = decoded.Substring(1);
            if (decoded.Length > MaximumInputBytes) throw new IOException("TUN_NATIVE_INPUT_LIMIT");
            return decoded;
        });
        return progress.Measure("inputParse", delegate {
            // Whitespace-only text fails here; JSON that parses to null, such as the literal null,
            // fails on the next check, and malformed JSON throws from Deserialize.
            if (String.IsNullOrWhiteSpace(text)) throw new IOException("TUN_NATIVE_INPUT_EMPTY");
            T request = json.Deserialize<T>(text);
            if (request == null) throw new IOException("TUN_NATIVE_INPUT_INVALID");
            return request;
        });
    }
}

public static class ArkTunNativePaths {
    public const int Protocol = 52;
    public const bool IsolatedTesting = false;
    public const string ServiceName = "ElbeTec";
    public const string ServiceExeName = "ElbeTec.exe";
    public const string LegacySharedServiceName = "SpeedTunService";
    public const string LegacySharedServiceExeName = "SpeedTunService.exe";
    public const string LegacyServiceName = "RalnebexTunService";
    public const string LegacyServiceExeName = "RalnebexTunService.exe";

    private const string FolderProgramData = "62AB5D82-FDC1-4DC3-A9DD-070D1D495D97";
    private const string FolderProgramFiles = "905E63B6-C1BF-494E-B29C-65B732D3D21A";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    public static string RelocationSource {
        get { return PreviousBrandedCodeDir ?? FlatCodeDir; }
    }

    // Known folders are resolved by GUID rather than from environment variables.
    private static string KnownFolder(string identifier) {
        Guid id = new Guid(identifier);
        IntPtr value;
        // A failing HRESULT is thrown before the try, when there is no buffer to free; on success
        // the buffer is freed in the finally even if the path check throws.
        int hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out value);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        try {
            string path = Marshal.PtrToStringUni(value);
            if (String.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) throw new IOException("TUN_SYSTEM_KNOWN_FOLDER_UNAVAILABLE");
            return Path.GetFullPath(path);
        } finally { Marshal.FreeCoTaskMem(value); }
    }

    // The explicit static constructor keeps the initialization at first use, inside the caller's
    // error handling, rather than whenever the runtime compiles a method that names a field.
    static ArkTunNativePaths() { }
    /// <summary>
    /// Static initializers run in the order written, so each field may only use fields above it;
    /// moving CodeDir above ProductDir would pass null to Path.Combine and throw. If a known-folder
    /// lookup throws, first access raises TypeInitializationException and the class stays unusable
    /// for the process.
    /// </summary>
    public static readonly bool LegacySharedMigrationEnabled = false;
    public static readonly bool OwnedSpeedMigrationEnabled = true;
    public static readonly string WorkDir = Path.Combine(KnownFolder(FolderProgramData), "Melvania", "singbox-tun");
    public static readonly string LegacySharedWorkDir = Path.Combine(KnownFolder(FolderProgramData), "speed", "singbox-tun");
    public static readonly string LegacyWorkDir = null;
    internal static readonly string ProgramFiles = KnownFolder(FolderProgramFiles);
    public static readonly string ProductDir = Path.Combine(KnownFolder(FolderProgramData), "Melvania");
    public static readonly string PreviousBrandedWorkRoot = Path.Combine(KnownFolder(FolderProgramData), "MelvaniaElevatedWork");
    public static readonly string PreviousBrandedCodeDir = Path.Combine(Path.Combine(ProgramFiles, "Melvania"), "TunService");
    public static readonly string CodeDir = Path.Combine(ProductDir, "TunService");
    public static readonly string LegacySharedProductDir = Path.Combine(ProgramFiles, "Speed");
    public static readonly string LegacySharedCodeDir = Path.Combine(LegacySharedProductDir, "TunService");
    public static readonly string FlatCodeDir = Path.Combine(ProgramFiles, "SpeedTunService");
    public static readonly string LegacyCodeDir = null;
    public static readonly string BootstrapDir = Path.Combine(ProductDir, "TunBootstrap");
    public static readonly string LegacySharedBootstrapDir = Path.Combine(LegacySharedProductDir, "TunBootstrap");
    public static readonly string FlatBootstrapDir = Path.Combine(ProgramFiles, "SpeedTunBootstrap");
    public static readonly string LegacyBootstrapDir = null;
}
