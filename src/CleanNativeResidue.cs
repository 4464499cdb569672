/*
 * Holds lookup data for recognizing leftover files: regex fragments for UUIDs and log names,
 * company-to-name and company-to-brand tables, and patterns derived from them. Matches tests any
 * fragment against a whole name. Scopes combines a base set with SHA-256 hashes of every channel
 * in Build, and Target describes one path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Catalog
{
    /// <summary>
    /// Lowercase hex in 8-4-4-4-12 groups, but Matches applies IgnoreCase, so uppercase UUIDs match
    /// too.
    /// </summary>
    internal const string Uuid = "[a-f0-9]{8}-(?:[a-f0-9]{4}-){3}[a-f0-9]{12}";
    /// <summary>
    /// Rotated suffixes .1 to .3 are allowed, so proxy.log.2 matches but proxy.log.4 does not;
    /// startup names may carry two numeric parts, as in window-startup-3-12.log.
    /// </summary>
    internal const string Log = "(?:proxy|connect|connectDetail|runtime|error|ads|node-check|node-latency|arknet(?:-box|-callback)?|windows-tun-(?:diagnostics|host|failure)|windows-diagnostics|windows-renderer|install-tun|(?:window-startup|startup-summary|startup-critical)(?:-\\d+-\\d+)?)\\.log(?:\\.[123])?";

    internal static readonly Dictionary<string, string[]> Products = new Dictionary<string, string[]> {
        { "AnYingJiaSuQi", new[] { "暗影加速器", "ARK方舟" } },
        { "Guangsuo", new[] { "Guangsuo" } },
        { "Heichao", new[] { "Heichao" } },
        { "AnYingJiaSuQiHaHaBan", new[] { "暗影加速器-哈哈版" } },
        { "AnYingJiaSuQiXingZhengBan", new[] { "暗影加速器-行政版" } },
        { "AnXinJiaSuQi", new[] { "安心加速器", "abc测试" } },
        { "AbcCeShi", new[] { "abc测试" } },
        { "SSCeShi", new[] { "SS测试" } },
        { "SSCeShi1", new[] { "SS测试1" } },
        { "BenDiLianTiao", new[] { "本地联调" } }
    };
    internal static readonly Dictionary<string, string> BrandByCompany = new Dictionary<string, string> {
        { "AnYingJiaSuQi", "shadow" }, { "AnXinJiaSuQi", "anxin" },
        { "AbcCeShi", "abc" }, { "Guangsuo", "guangsuo" }, { "Heichao", "heichao" },
        { "AnYingJiaSuQiHaHaBan", "haha" }, { "AnYingJiaSuQiXingZhengBan", "xingzheng" },
        { "SSCeShi", "ss" }, { "SSCeShi1", "ss1" }, { "BenDiLianTiao", "localdev" }
    };
    internal static readonly string[] Brands = BrandByCompany.Values.ToArray();
    /// <summary>
    /// Flattened and deduplicated, so a display name listed under two companies appears once.
    /// </summary>
    internal static readonly string[] Names = Products.Values.SelectMany(x => x).Distinct().ToArray();
    internal static readonly string[] Executables = Names.Concat(new[] { "ARK", "flutter_ark", "fangzhou_ark", "shadow_accelerator", "ark鏂硅垷" }).ToArray();
    /// <summary>
    /// Static initializers run in textual order, so Products and BrandByCompany must stay above
    /// these derived fields; names are joined unescaped and must hold no regex metacharacters.
    /// </summary>
    internal static readonly string Prefix = "(?:" + string.Join("|", Companies) + ")";
    internal static readonly string Brand = "(?:" + string.Join("|", Brands) + ")";
    internal static readonly HashSet<string> Scopes = UpdateScopes();
    internal static IEnumerable<string> Companies { get { return Products.Keys; } }
    internal static bool HasSharedHistory(string company) {
        return company == "AnYingJiaSuQi" || company == "AnXinJiaSuQi" || company == "SSCeShi";
    }
    /// <summary>
    /// Wrapping in \A and \z forces a whole-name match, so proxy.log.bak fails Log.
    /// </summary>
    internal static bool Matches(string name, string grammar) {
        return Regex.IsMatch(name, "\\A(?:" + grammar + ")\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    // 只收 windows 平台各渠道的更新缓存目录。
    private static HashSet<string> UpdateScopes() {
        var allow = new HashSet<string>(Desktop.Same);
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            foreach (var c in Build.Channels)
                allow.Add(BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("windows:" + c))).Replace("-", ""));
        }
        return allow;
    }
}
internal static class Build {
    internal const string Company = "Heichao";
    /// <summary>
    /// This value also appears in Channels, so its hash is in Scopes.
    /// </summary>
    internal const string Channel = "086f052f";
    internal static readonly string[] Channels = {"3fb07530", "5ad81ef1", "7d7109c9",
        "7f16a3ea", "7dde3cb7", "d1112fce", "faf444ac", "d4e45125", "086f052f", "8e847e67",
        "665ea85f", "66bdce80", "2d21bee8", "f9490efe", "28e7261e", "d1fceef0", "47e4c42d",
        "721bb146", "2faff782"};
}
/// <summary>
/// Fixed after construction; EmptyOnly defaults to false when omitted.
/// </summary>
internal sealed class Target {
    internal readonly string Path, Id, Category; internal readonly bool Directory, EmptyOnly;
    internal Target(string path, string id, string category, bool directory, bool emptyOnly = false) {
        Path = path; Id = id; Category = category; Directory = directory; EmptyOnly = emptyOnly;
    }
}
