using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CounterHost;
using HostStandIns;
using InFalsusJudgementCounter;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Plugin.Load patches the whole process, so the host tests share one loaded plug-in.</summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

public sealed class HostFixture : IDisposable
{
    public readonly string Config = Path.Combine(Path.GetTempPath(), "counter-tests-" + Guid.NewGuid().ToString("N"));
    public readonly HostSession Host;
    public readonly string LoadOutput;

    public HostFixture()
    {
        var log = new StringWriter();
        Host = HostSession.Load(Config, log);
        LoadOutput = log.ToString();
    }

    public string ConfigFile => Path.Combine(Config, "soltanix.infalsus.judgementcounter.cfg");
    public string ImagePath => Path.Combine(Config, "InFalsusJudgementCounter", "custom-preview.png");

    public string Run(string script) => Host.Run(script);

    /// <summary>Back to song select with no run, the panel closed, keys up, focus on and default options.</summary>
    public void Reset()
    {
        Keyboard.ReleaseAll();
        Application.isFocused = true;
        Screen.width = 1920; Screen.height = 1080;
        Plugin.Apply(CounterOptions.Default);
        Run("leave\nquit\nselect\nfocus off\nfocus on\nwait 0.1");
    }

    public void Dispose() { Host.Quit(); try { Directory.Delete(Config, true); } catch (IOException) { } }

    public static List<string> Labels() => Engine.LastFrame.Where(d => d.Text != null).Select(d => d.Text!).ToList();

    /// <summary>The vertical counter's labels with these counts (null: not read yet).</summary>
    public static string[] Vertical(JudgementCounts? n)
    {
        string V(Func<JudgementCounts, int> f) => n is { } c ? f(c).ToString() : "--";
        return ["JUDGEMENT", "EARLY / FAST", "NEAR", V(c => c.EarlyNear), "EXACT", V(c => c.EarlyExact), "EXACT", V(c => c.Exact),
            "EXACT", V(c => c.LateExact), "NEAR", V(c => c.LateNear), "LATE / SLOW", "BREAK", V(c => c.Break)];
    }

    /// <summary>Runs the start as a user does, in its own process, on a session given on standard input.</summary>
    public static string Start(string config, string session)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CounterHost.dll"));
        info.ArgumentList.Add(config);
        using var process = Process.Start(info)!;
        process.StandardInput.Write(session);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
