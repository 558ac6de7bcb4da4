/*
 * Checks what a plugin start leaves behind. It covers the load message naming both chords, the
 * order of keys in the config file, and the plugin's Harmony patches on each listed game method.
 * It also checks that input blocking is ready only in an x64 process. It then restarts on an
 * edited file to see saved values clamped or defaulted. Finally it checks how JudgementCounts
 * tallies records.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using ifapp.Game;
using ifapp.Game.Input;
using ifapp.Game.Scenes;
using InFalsusJudgementCounter;
using Xunit;

namespace Tests;

[Collection("host")]
public sealed class LoadingTests
{
    readonly HostFixture _host;
    public LoadingTests(HostFixture host) { _host = host; host.Reset(); }

    [Fact]
    public void LoadingNamesTheShortcutsWritesEveryEntryAndPatchesTheGame()
    {
        Assert.Contains("In Falsus Judgement Counter 1.0.2 loaded. Settings: F4; Visibility: Shift+F4.", _host.LoadOutput);
        // Keys are read in file order, which pins the order in which the entries are bound.
        var keys = File.ReadAllLines(_host.ConfigFile).Where(l => l.Contains(" = ")).Select(l => l.Split(" = ")[0]).ToArray();
        Assert.Equal(["Enabled", "Horizontal", "BreakOnRight", "Scale", "WidthScale", "HeightScale", "PositionX", "PositionY",
            "HideDuringIntroAndResults", "HideOnScreenshot", "Panel", "Visibility"], keys);
        MethodBase[] targets = [typeof(GameScene).GetMethod("OnEnable")!, typeof(GameScene).GetMethod("OnDisable")!, typeof(_E._VD).GetMethod("_uz")!,
            typeof(ResultsScene).GetMethod("Update")!, typeof(ResultsScene).GetMethod("OnDisable")!, typeof(ResultsScene).GetMethod("OnDestroy")!,
            typeof(SongSelectScene).GetMethod("OnDestroy")!, typeof(SongSelectScene).GetMethod("Update")!, typeof(ScreenshotContainer._v).GetMethod("MoveNext")!,
            typeof(ScreenshotContainer).GetMethod("OnDestroy")!, typeof(InputManager).GetMethod("Update")!];
        foreach (var target in targets) Assert.Contains("soltanix.infalsus.judgementcounter", Harmony.GetPatchInfo(target)!.Owners);
        Assert.Equal(RuntimeInformation.ProcessArchitecture == Architecture.X64, Plugin.InputBlockReady);
    }

    [Fact]
    public void SavedValuesComeBackClampedOrDefaultedOnTheNextStart()
    {
        var config = Path.Combine(Path.GetTempPath(), "counter-start-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The first start on an empty folder writes every default, so the replacements below
            // hit known lines.
            HostFixture.Start(config, "");
            var file = Path.Combine(config, "soltanix.infalsus.judgementcounter.cfg");
            // Replace changes every line ending in "Scale = 1", including WidthScale or
            // HeightScale lines that read 1.
            var text = File.ReadAllText(file).Replace("Scale = 1\n", "Scale = 5\n").Replace("Horizontal = False", "Horizontal = true")
                .Replace("Panel = F4", "Panel = Ctrl+F5").Replace("PositionY = 0.35", "PositionY = far");
            File.WriteAllText(file, text);
            // On the next start, Scale 5 comes back as 2 and the lower-case true parses. The
            // unparsable PositionY keeps its default 0.35. The start-up save then writes these
            // values back.
            Assert.Contains("Settings: Ctrl+F5; Visibility: Shift+F4.", HostFixture.Start(config, ""));
            var saved = File.ReadAllLines(file);
            Assert.Contains("Scale = 2", saved);
            Assert.Contains("Horizontal = True", saved);
            Assert.Contains("PositionY = 0.35", saved);
            Assert.Contains("Panel = Ctrl+F5", saved);
        }
        finally { Directory.Delete(config, true); }
    }

    [Fact]
    public void ReadSortsEachGradeAndSide()
    {
        // Expected tally (1, 1, 2, 2, 1, 2): CentreExact 1; Exact -1; Exact 2 and 0; Near -40 and
        // -30; Near 50; both Breaks. So an offset of 0 counts on the non-negative side, and Break
        // is not split by side.
        JudgementRecord[] records = [new(JudgementGrade.CentreExact, 3), new(JudgementGrade.Exact, -1), new(JudgementGrade.Exact, 2), new(JudgementGrade.Exact, 0),
            new(JudgementGrade.Near, -40), new(JudgementGrade.Near, -30), new(JudgementGrade.Near, 50), new(JudgementGrade.Break, -90), new(JudgementGrade.Break, 90)];
        Assert.Equal(new JudgementCounts(1, 1, 2, 2, 1, 2), JudgementCounts.Read(records));
        Assert.Equal(default, JudgementCounts.Read(ReadOnlySpan<JudgementRecord>.Empty));
        Assert.Equal(40, Marshal.SizeOf<JudgementRecord>());
    }
}
