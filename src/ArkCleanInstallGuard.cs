/*
 * Checks that a fixed set of Windows Filtering Platform objects is absent: one provider, one
 * sublayer and eight filters whose keys differ only in their last byte. Absent opens an engine
 * session and begins a transaction. It then has AllMissing query each key through Query, commits
 * the transaction and closes the session. It returns true only when every lookup gives its
 * not-found code and both the commit and the close succeed; any other code, an existing object or
 * a thrown exception yields false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

public static class ArkCleanInstallGuard {
  private const string Library = "fwpuclnt.dll";
  private const uint FilterNotFound = 0x80320003;
  private const uint ProviderNotFound = 0x80320005;
  private const uint SublayerNotFound = 0x80320007;
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmEngineOpen0(IntPtr server, uint auth, IntPtr identity, IntPtr session, out IntPtr engine);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmEngineClose0(IntPtr engine);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmTransactionCommit0(IntPtr engine);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmTransactionAbort0(IntPtr engine);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmProviderGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmSubLayerGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
  [DllImport(Library, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern void FwpmFreeMemory0(ref IntPtr value);
  private delegate uint Lookup(IntPtr engine, ref Guid key, out IntPtr value);
  /// <summary>
  /// Wraps one GetByKey call. When the engine hands back an object, its memory is freed and 0 is
  /// returned, so an existing object never looks like a not-found code; otherwise the raw status
  /// passes through.
  /// </summary>
  private static uint Query(IntPtr engine, Lookup lookup, Guid key) {
    IntPtr value; uint result = lookup(engine, ref key, out value);
    if (value != IntPtr.Zero) { FwpmFreeMemory0(ref value); return 0; }
    return result;
  }
  /// <summary>
  /// Keys share a fixed prefix and differ in the final byte: 0x41 is the provider, 0x42 the
  /// sublayer and 0x43 through 0x4a (eight values) the filters.
  /// </summary>
  private static Guid GuardKey(byte last) { return new Guid(0x5434DAC1, 0x1dd1, 0x48bc, 0xbe, 0x9, 0xbe, 0xc4, 0xbe, 0x11, 0x20, last); }
  /// <summary>
  /// Lookups arrive as functions, so the check works against any source of status codes. It stops
  /// at the first mismatch, so a present provider means nothing else is queried.
  /// </summary>
  internal static bool AllMissing(Func<Guid, uint> provider, Func<Guid, uint> sublayer, Func<Guid, uint> filter) {
    if (provider(GuardKey(0x41)) != ProviderNotFound || sublayer(GuardKey(0x42)) != SublayerNotFound) return false;
    for (byte value = 0x43; value <= 0x4a; value += 1) if (filter(GuardKey(value)) != FilterNotFound) return false;
    return true;
  }
  public static bool Absent() {
    try {
      IntPtr engine;
      if (FwpmEngineOpen0(IntPtr.Zero, 10, IntPtr.Zero, IntPtr.Zero, out engine) != 0 || engine == IntPtr.Zero) return false;
      // Lets the finally block abort only a transaction that began but was not committed,
      // including the case where the commit itself fails.
      bool inTransaction = false;
      bool closed;
      try {
        if (FwpmTransactionBegin0(engine, 1) != 0) return false;
        inTransaction = true;
        if (!AllMissing(key => Query(engine, FwpmProviderGetByKey0, key),
            key => Query(engine, FwpmSubLayerGetByKey0, key),
            key => Query(engine, FwpmFilterGetByKey0, key))) return false;
        if (FwpmTransactionCommit0(engine) != 0) return false;
        inTransaction = false;
      } finally {
        try {
          if (inTransaction) FwpmTransactionAbort0(engine);
        } finally {
          // Close sits in an inner finally so the handle is released even if the abort throws; a
          // failed close turns an otherwise successful check into false.
          closed = FwpmEngineClose0(engine) == 0;
        }
      }
      return closed;
    } catch (Exception) { return false; }
  }
}
