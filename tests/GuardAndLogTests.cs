/*
 * Tests two pure checks with values built in memory: the clean-install guard and the encrypted log
 * reader. AllMissing gets its three lookups as delegates, so each can return a chosen status. The
 * log tests build byte streams in the file's layout and change single bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class CleanInstallGuardTests {
    [Fact]
    public void AbsentOnlyWhenEveryLookupReturnsItsOwnNotFound() {
        var filters = new List<Guid>();
        // The third lookup is called once per filter key, eight distinct keys in all. Each lookup
        // returns the status the test treats as its own not-found.
        Assert.True(ArkCleanInstallGuard.AllMissing(key => 0x80320005, key => 0x80320007, key => { filters.Add(key); return 0x80320003; }));
        Assert.Equal(8, filters.Distinct().Count());
        // A lookup answering with another lookup's status counts as present.
        Assert.False(ArkCleanInstallGuard.AllMissing(key => 0x80320003, key => 0x80320007, key => 0x80320003));
        // A single filter found, the eighth key, makes the result false.
        Assert.False(ArkCleanInstallGuard.AllMissing(key => 0x80320005, key => 0x80320007, key => key == filters[7] ? 0u : 0x80320003));
    }
}

public class EncryptedLogTests {
    static byte[] Big(long value, int bytes) {
        // Big-endian encoding of value in the given number of bytes.
        return Enumerable.Range(0, bytes).Select(i => (byte)(value >> (8 * (bytes - 1 - i)))).ToArray();
    }

    static byte[] File(params byte[] frameTypes) {
        var output = new MemoryStream();
        Action<byte[]> write = bytes => output.Write(bytes, 0, bytes.Length);
        // Layout: the 8-byte magic, a 4-byte length of 3, then 3 + 16 bytes. Each frame has an
        // 8-byte sequence starting at 1, a type byte, a length of 5, and 5 + 16 bytes.
        write(Encoding.ASCII.GetBytes("ARKLOG1\n")); write(Big(3, 4)); write(new byte[3 + 16]);
        for (int i = 0; i < frameTypes.Length; i++) {
            write(Big(i + 1, 8)); write(new[] { frameTypes[i] }); write(Big(5, 4)); write(new byte[5 + 16]);
        }
        return output.ToArray();
    }

    static bool Complete(byte[] bytes) { return ArkEncryptedLog.IsComplete(new MemoryStream(bytes)); }

    [Fact]
    public void StructureIsCheckedFrameByFrame() {
        byte[] complete = File(2, 2, 3);
        Assert.True(ArkEncryptedLog.HasMagic(new MemoryStream(complete)));
        Assert.True(Complete(complete));
        // A second file appended after a complete one is still accepted.
        Assert.True(Complete(complete.Concat(File(3)).ToArray()));
        // Without a type 3 frame at the end, the log is not complete.
        Assert.False(Complete(File(2, 2)));
        Assert.False(Complete(complete.Take(complete.Length - 1).ToArray()));
        // A type 4 frame in the middle fails the check.
        Assert.False(Complete(File(2, 4, 3)));
        byte[] renumbered = File(2, 3);
        // Offset 38 is the last byte of the first frame's sequence (31 header bytes plus 7), so
        // the sequences read 2, 2.
        renumbered[8 + 4 + 3 + 16 + 7] = 2;
        Assert.False(Complete(renumbered));
        Assert.False(ArkEncryptedLog.HasMagic(new MemoryStream(Encoding.ASCII.GetBytes("ARKLOG2\n"))));
    }
}
