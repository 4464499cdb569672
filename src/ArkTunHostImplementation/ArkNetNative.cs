using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ArkTunHostImplementation
{
    /// <summary>
    /// The loader calls from kernel32 and the exports of the network core: C functions, cdecl,
    /// UTF-8 strings, and int results where 0 is success and LastError holds the failure text.
    /// Host loads the verified full path with LoadLibraryEx first, so the bare name below binds to
    /// that module. Each export binds on its first call, which is why a core without UpdateBypass
    /// or Probe throws EntryPointNotFoundException only when that command runs.
    /// </summary>
    internal static class ArkNetNative
    {
        const string Core = ArkTunNativeDeployment.CoreLibrary;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr AddDllDirectory(string directory);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryExW")]
        internal static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int NewConfig(ref SingConfig config);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int StartJson([MarshalAs(UnmanagedType.LPUTF8Str)] string json);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int StopCore();
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int UnsubscribeLog();
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int UpdateBypass([MarshalAs(UnmanagedType.LPUTF8Str)] string rulesJson);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Probe([MarshalAs(UnmanagedType.LPUTF8Str)] string url, int timeoutMs);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SwitchProtect();
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SwitchMode([MarshalAs(UnmanagedType.LPUTF8Str)] string mode);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ReadTraffic(out long up, out long down);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int UrlTest([MarshalAs(UnmanagedType.LPUTF8Str)] string target, out long delayMs);
        /// <summary>
        /// The text stays in a buffer the core owns, so it is returned as a pointer and copied;
        /// a string return would make the marshaller free it.
        /// </summary>
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LastError")]
        static extern IntPtr LastErrorText();
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SwitchNode")]
        static extern int SwitchNodeConfig(ref SingNodeConfig node, [MarshalAs(UnmanagedType.LPUTF8Str)] string nodeList);
        [DllImport(Core, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SubscribeLog")]
        static extern int SubscribeLogLines(LogLine callback);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void LogLine(IntPtr line);
        /// <summary>
        /// Static for the life of the process, so the core can never call a collected delegate,
        /// whether or not UnsubscribeLog succeeds.
        /// </summary>
        static readonly LogLine logCallback = WriteLogLine;
        static readonly object logGate = new object();
        static string logFile, logPolicy;

        internal static string LastError() { return Utf8(LastErrorText()); }

        /// <summary>
        /// NUL-terminated UTF-8 in HGlobal memory, which the caller frees with Marshal.FreeHGlobal.
        /// </summary>
        internal static IntPtr AllocUtf8(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            IntPtr text = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, text, bytes.Length);
            Marshal.WriteByte(text, bytes.Length, 0);
            return text;
        }

        /// <summary>
        /// .NET Framework has no PtrToStringUTF8, so the bytes up to the NUL are decoded here. A
        /// null pointer gives "".
        /// </summary>
        static string Utf8(IntPtr text)
        {
            if (text == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The eleven values fill SingNodeConfig in field order; the strings live only for the
        /// call. The node list is not part of the struct and goes as a second argument.
        /// </summary>
        internal static int SwitchNode(string proxyType, string serverHost, string serverDomain, int serverPort,
            string security, string password, string realityServerName, string realityPublicKey,
            string realityShortId, string mode, string tlsServerName, string nodeList)
        {
            string[] values = { proxyType, serverHost, serverDomain, security, password, realityServerName,
                realityPublicKey, realityShortId, mode, tlsServerName };
            IntPtr[] text = new IntPtr[values.Length];
            try {
                for (int index = 0; index < values.Length; index++) text[index] = AllocUtf8(values[index]);
                SingNodeConfig node = new SingNodeConfig {
                    proxy_type = text[0], server_host = text[1], server_domain = text[2], server_port = serverPort,
                    security = text[3], password = text[4], reality_server_name = text[5],
                    reality_public_key = text[6], reality_short_id = text[7], mode = text[8], tls_server_name = text[9]
                };
                return SwitchNodeConfig(ref node, nodeList);
            } finally {
                foreach (IntPtr pointer in text) Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Native log lines go, cleaned and time-stamped, to logFile (state\Melvania-callback.log),
        /// under the log grant read from the folder of enabledSwitch (workDir\host.log_enabled).
        /// </summary>
        internal static void SubscribeLog(string file, string enabledSwitch)
        {
            lock (logGate) { logFile = file; logPolicy = Path.GetDirectoryName(enabledSwitch); }
            int code = SubscribeLogLines(logCallback);
            if (code != 0) throw new IOException("KERNEL_LOG_SUBSCRIBE_FAILED:" + code + "|" + LastError());
        }

        /// <summary>
        /// Runs on the core's threads, one line at a time, so no exception may return into native
        /// code. WriteWithPolicy applies the log grant itself.
        /// </summary>
        static void WriteLogLine(IntPtr line)
        {
            try {
                lock (logGate) {
                    ArkTunRuntimeIO.WriteWithPolicy(Path.GetDirectoryName(logFile), logFile,
                        DateTime.UtcNow.ToString("o") + " " + NativeLogSanitizer.Clean(Utf8(line)) + Environment.NewLine,
                        true, logPolicy);
                }
            } catch { }
        }
    }
}
