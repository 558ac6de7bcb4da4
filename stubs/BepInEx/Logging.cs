// Stand-in for BepInEx.Logging: a log source whose lines go to every listener the host adds.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public static event Action<string>? Written;

    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    void Write(string level, object data) => Written?.Invoke($"[{level,-7}:{SourceName}] {data}");
}
