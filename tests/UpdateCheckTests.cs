using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FentetorCore;
using PackageSite;
using Xunit;

public class UpdateCheckTests
{
    // A fresh start of the plug-in against the stand-in site serving that version (none: no
    // server), then the main menu once the answer is in.
    static string MenuLine(string served)
    {
        Host.Log.Clear();
        using var site = new PackageServer();
        if (served != null) site.Add("Fentetor", "Ultimate_Builder", served).Start();
        UpdateCheck.Site = served != null ? site.Url : "http://127.0.0.1:9";
        Host.Load(File.ReadAllText(Host.ConfigFile));
        StubGame.ToMenu();
        // Until the site has answered (or, without one, the check has failed), then a little more.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000
            && (served != null ? site.Answered == 0 : !Host.Log.Any(l => l.Contains("failed"))); Thread.Sleep(10)) Host.Run(Host.Step);
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 300; Thread.Sleep(10)) Host.Run(Host.Step);
        UpdateCheck.Site = "http://127.0.0.1:9";
        return StubGame.Show().FirstOrDefault(l => l.StartsWith("Updates:"));
    }

    [Fact]
    public void A_newer_version_shows_at_the_main_menu_and_the_same_or_an_older_one_shows_nothing()
    {
        Assert.Equal("Updates: Ultimate Builder 1.10.0", MenuLine("1.10.0"));
        Assert.Contains(Host.Log, l => l.Contains("Ultimate Builder 1.10.0 is out (you have " + NorroVia.Plugin.Version + ")"));
        Assert.Null(MenuLine(NorroVia.Plugin.Version));
        Assert.Null(MenuLine("1.5.9"));
        Assert.DoesNotContain(Host.Log, l => l.Contains("is out"));
    }

    [Fact]
    public void No_answer_logs_one_line_and_shows_nothing()
    {
        Assert.Null(MenuLine(null));
        Assert.Single(Host.Log, l => l.Contains("Update check for Ultimate Builder failed"));
        Assert.Empty(UnityEngine.EngineLoop.Errors);
    }
}
