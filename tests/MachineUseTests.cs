using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

// MachineUse.Read reads the user hives that the fresh-reset test writes to.
[Collection("Mono registry")]
public class MachineUseTests
{
    private static readonly Desktop User = new Desktop { ProgramFiles = @"C:\Program Files", Machine = @"C:\ProgramData" };

    private static string Sorted(IEnumerable<string> items) => string.Join(" ", items.OrderBy(item => item, StringComparer.Ordinal));

    // The example's call. Mono's registry holds no services or uninstall entries and there is no
    // Task Scheduler, so every owner is kept as referenced for the incomplete check.
    [Fact]
    public void ReadKeepsEveryOwnerWhenTheScheduledTasksCannotBeChecked()
    {
        HashSet<string> state = MachineUse.Read(new Desktop());
        foreach(string owner in Catalog.Companies.Concat(new[] { "Speed" }))
        {
            Assert.Contains("referenced:" + owner, state);
            Assert.Contains("referenceReason:" + owner + ":无法完整核对本机计划任务", state);
        }
        Assert.DoesNotContain(state, item => item.StartsWith("installed:"));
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
    [InlineData("svchost.exe -k netsvcs", null, "（共享服务模块：Win32 2）", "!2")]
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
}
