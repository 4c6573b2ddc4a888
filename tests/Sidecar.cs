using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace Cursor.Rpa.Sidecar.Tests;

/// <summary>
/// Starts the built sidecar the way a driver does, writes request lines to its stdin, closes it,
/// and reads one response per answered line. The stand-in desktop is the shipped desktop.json with
/// the first window's processId set to this test process, so a real process stands behind it.
/// </summary>
internal static class Sidecar
{
    public static readonly int WindowPid = Environment.ProcessId;

    private static readonly string DesktopFile = WriteDesktop();

    public static List<JsonObject> Run(params string[] lines)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WinSidecar.dll"));
        startInfo.Environment["WINSIDECAR_DESKTOP"] = DesktopFile;
        using var process = Process.Start(startInfo)!;
        var stderr = process.StandardError.ReadToEndAsync();
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        var responses = process.StandardOutput.ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => (JsonObject)JsonNode.Parse(l)!)
            .ToList();
        Assert.True(process.WaitForExit(60_000), "the sidecar did not end when stdin closed");
        Assert.True(process.ExitCode == 0, stderr.Result);
        return responses;
    }

    /// <summary>The result of one request, which must succeed.</summary>
    public static JsonObject Ok(string method, string paramsJson = "{}")
    {
        var response = Run(Request("1", method, paramsJson)).Single();
        Assert.True(response["ok"]!.GetValue<bool>(), response.ToJsonString());
        return response["result"]!.AsObject();
    }

    /// <summary>The error code of one request, which must fail.</summary>
    public static string Error(string method, string paramsJson = "{}")
    {
        var response = Run(Request("1", method, paramsJson)).Single();
        Assert.False(response["ok"]!.GetValue<bool>(), response.ToJsonString());
        return response["error"]!["code"]!.GetValue<string>();
    }

    public static string Request(string id, string method, string paramsJson = "{}") =>
        $"{{\"id\":\"{id}\",\"method\":\"{method}\",\"params\":{paramsJson}}}";

    private static string WriteDesktop()
    {
        var desktop = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "desktop.json")))!;
        desktop["children"]![0]!["processId"] = WindowPid;
        var path = Path.Combine(Path.GetTempPath(), $"winsidecar-desktop-{WindowPid}.json");
        File.WriteAllText(path, desktop.ToJsonString());
        return path;
    }
}
