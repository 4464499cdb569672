/*
 * Checks the adapter helpers through entry points that need no real adapter: the predicate that
 * decides whether a reset may disable an adapter, the identity check in front of the reset, the
 * conflict-journal entry read and write, and the argument checks of the conflict disabler. Each
 * test feeds literal inputs and compares exact messages or status strings. Every refusal shown
 * happens before any adapter is looked up or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class AdaptersTests {
    /// <summary>
    /// Hyphenated GUID form; the refused variants below come from stripping its hyphens or wrapping
    /// it in braces.
    /// </summary>
    const string Id = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    // The fresh reset disables an adapter only when it is exactly the verified one of this brand.
    [Theory]
    [InlineData(Id, 7u, 7u, "speed-melvania-tun", "speed-melvania-tun Tunnel #2", true, false, true)]
    [InlineData(Id, 7u, 7u, "MELVANIA-TUN", "Melvania-tun Tunnel", true, false, true)]
    [InlineData(Id, 7u, 7u, "speed-melvania-tun", "speed-melvania-tun Tunnel #2 (copy)", true, false, false)]
    [InlineData(Id, 7u, 8u, "speed-melvania-tun", "speed-melvania-tun Tunnel", true, false, false)]
    [InlineData(Id, 0u, 0u, "speed-melvania-tun", "speed-melvania-tun Tunnel", true, false, false)]
    [InlineData(Id, 7u, 7u, "speed-melvania-tun", "speed-melvania-tun Tunnel", false, false, false)]
    [InlineData(Id, 7u, 7u, "speed-melvania-tun", "speed-melvania-tun Tunnel", true, true, false)]
    [InlineData("00000000-0000-0000-0000-000000000000", 7u, 7u, "speed-melvania-tun", "speed-melvania-tun Tunnel", true, false, false)]
    public void ResetMatchesOnlyTheVerifiedBrandAdapter(string id, uint index, uint actualIndex, string alias, string description, bool isVirtual, bool shared, bool matches) {
        // The same string serves as the expected identity, once as a Guid and once as text. Going
        // by the rows, a match needs equal nonzero indexes, a virtual adapter that is not shared,
        // a nonzero id, and a description like the first two rows', compared ignoring case
        // (MELVANIA-TUN against Melvania-tun Tunnel). Adding " (copy)" alone turns the first row
        // into a refusal.
        Assert.Equal(matches, ArkTunNativeAdapters.MatchesResetAdapter(new Guid(id), index, id, actualIndex, alias, description, isVirtual, shared));
    }

    [Theory]
    [InlineData("3f2504e04f8911d39a0c0305e82c3301", 1u)]
    [InlineData("00000000-0000-0000-0000-000000000000", 1u)]
    [InlineData(Id, 0u)]
    public void ResetRejectsAnInvalidIdentityBeforeLookingUpAdapters(string id, uint index) {
        // Three refusals share one code: the id without hyphens, the all-zero id, and index zero.
        // The check comes before any adapter lookup.
        Assert.Equal("TUN_INVALID_ADAPTER_IDENTITY", Assert.Throws<IOException>(() => ArkTunNativeAdapters.ResetVerifiedAdapter(id, index)).Message);
    }

    // The host writes the conflict journal with ToJournal and JavaScriptSerializer; the host's and
    // the fresh reset's restores read it back with FromJournal.
    [Fact]
    public void JournalEntriesRoundTripAndInvalidOnesAreRefused() {
        var json = new JavaScriptSerializer();
        // JavaScriptSerializer returns a JSON object as Dictionary<string, object>, the shape
        // FromJournal reads.
        Func<string, Dictionary<string, object>> parse = text => (Dictionary<string, object>)json.DeserializeObject(text);
        const string Entry = "{\"id\":\"" + Id + "\",\"description\":\"Clash Tunnel\",\"instance\":\"MSFT_NetAdapter.DeviceID=\\\"{X}\\\"\",\"routes\":[\"0.0.0.0/1\",\"0.0.0.0/1\",\"::/0\"]}";
        var adapter = ArkTunNativeAdapters.DisabledAdapter.FromJournal(parse(Entry));
        Assert.Equal(new Guid(Id), adapter.Id);
        // Three route strings with one duplicate give an expected count of 2, so the count is
        // taken over distinct routes.
        Assert.Equal(2, adapter.ExpectedRouteCount);
        // Writing with ToJournal and reading back must give the same serialized form, so no field
        // is lost or reshaped in the round trip.
        var again = ArkTunNativeAdapters.DisabledAdapter.FromJournal(parse(json.Serialize(adapter.ToJournal())));
        Assert.Equal(json.Serialize(adapter.ToJournal()), json.Serialize(again.ToJournal()));
        Assert.Equal("Clash Tunnel", again.Description);
        // Each invalid entry changes one field of the valid one: the id without hyphens, an empty
        // description, an empty route, and a route list of 17 entries (16 distinct), which is
        // refused.
        foreach (string invalid in new[] {
            Entry.Replace(Id, Id.Replace("-", "")), Entry.Replace("Clash Tunnel", ""), Entry.Replace("\"::/0\"", "\"\""),
            Entry.Replace("\"::/0\"", string.Join(",", Enumerable.Range(0, 15).Select(i => "\"10.0.0." + i + "/32\""))) })
            Assert.Equal("CONFLICT_JOURNAL_INVALID", Assert.Throws<IOException>(() => ArkTunNativeAdapters.DisabledAdapter.FromJournal(parse(invalid))).Message);
        // A missing instance key surfaces as KeyNotFoundException from the dictionary read, not as
        // the journal code.
        Assert.Throws<KeyNotFoundException>(() => ArkTunNativeAdapters.DisabledAdapter.FromJournal(parse(Entry.Replace("\"instance\"", "\"other\""))));
    }

    [Fact]
    public void MissingJournalNeedsNoRestoreAndConflictTargetsAreCheckedFirst() {
        var lines = new List<string>();
        // A null path and a path that does not exist both mean nothing to restore: the call
        // returns true and writes no line.
        Assert.True(ArkTunNativeAdapters.RestoreConflictJournalFile(null, lines.Add));
        Assert.True(ArkTunNativeAdapters.RestoreConflictJournalFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), lines.Add));
        Assert.Empty(lines);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<ArkTunNativeAdapters.DisabledAdapter> changed;
        // The deadline is in Unix milliseconds. One second past and twenty seconds ahead are both
        // refused as timeout, while five seconds ahead passes on to the target checks.
        Assert.Equal("ERROR|CONFLICT_TUN|timeout||", ArkTunNativeAdapters.DisableConflicts(new[] { Id }, now - 1000, false, out changed));
        Assert.Equal("ERROR|CONFLICT_TUN|timeout||", ArkTunNativeAdapters.DisableConflicts(new[] { Id }, now + 20000, false, out changed));
        // Targets are refused when none are given, when seventeen copies of one id are given, or
        // when one id appears both plain and in braces.
        Assert.Equal("ERROR|CONFLICT_TUN|invalidTarget||", ArkTunNativeAdapters.DisableConflicts(new string[0], now + 5000, false, out changed));
        Assert.Equal("ERROR|CONFLICT_TUN|invalidTarget||", ArkTunNativeAdapters.DisableConflicts(Enumerable.Repeat(Id, 17).ToArray(), now + 5000, false, out changed));
        Assert.Equal("ERROR|CONFLICT_TUN|invalidTarget||", ArkTunNativeAdapters.DisableConflicts(new[] { Id, "{" + Id + "}" }, now + 5000, false, out changed));
        // changed comes from the last call; it is empty because the refusal comes before any
        // adapter is disabled.
        Assert.Empty(changed);
    }
}
