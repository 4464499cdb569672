using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

public class MachineUseTests
{
    // Reference joins its roots with Path.Combine, which puts '/' between Windows folders on
    // Mono/Linux, so the folder rules can only be checked where Windows path joining holds.
    public sealed class WindowsTheoryAttribute : TheoryAttribute
    {
        public WindowsTheoryAttribute() { if(Path.DirectorySeparatorChar != '\\') Skip = "needs Windows path joining"; }
    }

    private static readonly Desktop User = new Desktop { ProgramFiles = @"C:\Program Files", Machine = @"C:\ProgramData" };

    private static string Sorted(IEnumerable<string> items) => string.Join(" ", items.OrderBy(item => item, StringComparer.Ordinal));

    [WindowsTheory]
    [InlineData(@"C:\Program Files\SpeedTest\a.exe", "")]
    [InlineData(@"""C:\Program Files\Speed\a.exe"" -k", "referenced:Speed")]
    [InlineData(@"%ProgramData%\Speed.TUN-PREVIOUS-{1}\a.exe", "referenced:Speed")]
    [InlineData(@"C:\Program Files\Speed.TUN-PREVIOUS-{1}\a.exe", "")]
    [InlineData(@"%ProgramFiles%\HeichaoSetupMaintenance\a.exe", "maintenanceReason:Heichao:src referenced:Heichao")]
    [InlineData(@"C:\ProgramData\HeichaoSetupMaintenance\a.exe", "referenced:Heichao")]
    public void ReferenceCountsFolderBoundariesBackupsAndMaintenance(string text, string expected)
    {
        HashSet<string> state = new HashSet<string>();
        MachineUse.Reference(User, state, text, "src");
        Assert.Equal(expected, Sorted(state.Where(item => item.StartsWith("referenced:") || item.StartsWith("maintenanceReason:"))));
    }

    [Theory]
    [InlineData("Heichao", null, "Heichao")]
    [InlineData("FangzhouARK", "ARK方舟", "AnYingJiaSuQi")]
    [InlineData("ShadowAccelerator", " ", "*")]
    [InlineData("ShadowAccelerator", "Other")]
    [InlineData("Other", "Heichao")]
    public void RegisteredMapsCompanyAndSharedProductKeys(string key, string display, string expected = "")
    {
        HashSet<string> state = new HashSet<string>();
        MachineUse.Registered(state, key, display);
        Assert.Equal(expected == "*" ? Sorted(Catalog.Companies) : expected, Sorted(state.Select(item => item.Substring("installed:".Length))));
    }

    // "!N" makes the delegate throw Win32 error N. A null report means nothing is flagged unresolved.
    // svchost is known by its name, the other module host by the SCM's shared-process flag.
    private static T Answer<T>(string value, Func<string, T> make) =>
        value != null && value.StartsWith("!") ? throw new Win32Exception(int.Parse(value.Substring(1))) : make(value);

    [Theory]
    [InlineData(@"C:\Program Files\Heichao\svc.exe", "!5", null)]
    [InlineData(null, "!1060", null)]
    [InlineData(null, null, "（登记：无有效 ImagePath，SCM：无有效映像）")]
    [InlineData("!5", @"%X%\svc.exe", "（登记：Win32 5，SCM：映像位置未能核实）")]
    [InlineData(null, "svchost.exe -k netsvcs", "（登记：无有效 ImagePath，共享服务模块：Win32 2）", "!2")]
    [InlineData(null, @"%X%\host.exe", "（登记：无有效 ImagePath，共享服务模块：模块路径未能核实）", @"%X%\m.dll")]
    public void ServiceImagesFallBackSkipVanishedAndReportUnresolved(string registry, string scm, string report, string dll = null)
    {
        HashSet<string> state = new HashSet<string>();
        MachineUse.ServiceImages(User, state, new[] { "svc" },
            name => Answer(registry, value => value),
            name => Answer(scm, value => new MachineUse.ConfiguredImage(value, shared: dll != null && !value.StartsWith("svchost"))),
            name => Answer(dll, value => value));
        if(report == null) Assert.DoesNotContain(state, item => item.StartsWith(MachineUse.UnknownImage));
        else Assert.Contains(MachineUse.UnknownImage + "svc" + report, state);
    }

    [Theory]
    [InlineData("proxy.log.4", Catalog.Log, false)]
    [InlineData("old-proxy.log", Catalog.Log, false)]
    [InlineData("A0B1C2D3-0000-1111-2222-333344445555", Catalog.Uuid, true)]
    [InlineData("ab", "a|b", false)]
    public void MatchesAnchorsTheWholeName(string name, string grammar, bool expected)
    {
        Assert.Equal(expected, Catalog.Matches(name, grammar));
    }

    [Fact]
    public void ScopesHoldEachWindowsChannelHash()
    {
        Assert.Equal(Build.Channels.Length, Catalog.Scopes.Count);
        Assert.Contains("c02b2681e6ced89f40851fa605b36ae80c408fc003bb60c55867e045f2c1bbdd", Catalog.Scopes);
    }
}
