// Stdio JSON-RPC loop + dispatcher.
//
// Frame shape (see contracts/sidecar-protocol.md):
//   request : { id, method, params }
//   response: { id, ok: true,  result } | { id, ok: false, error: { code, message } }
//
// stdout is reserved for response frames; log lines go to stderr.

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

namespace Cursor.Rpa.Sidecar;

/// <summary>
/// Reads one JSON request per line, handles them one at a time in order, and answers each request
/// that has a usable id with one response line. Lines without an id get only a stderr log.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Reported by describe as schemaVersion and version.
    /// </summary>
    public const string SchemaVersion = "1.2.0";
    public const string SidecarVersion = "0.1.0";

    /// <summary>
    /// Base time for uptimeMs in ping.
    /// </summary>
    private static readonly DateTime StartTime = DateTime.UtcNow;
    /// <summary>
    /// Held while writing a frame so two writers cannot interleave text within one stdout line.
    /// </summary>
    private static readonly object StdoutLock = new();

    private static readonly JsonSerializerOptions JsonWriteOptions = new()
    {
        WriteIndented = false,
        // Embedded newlines in strings are escaped, so each frame is a single line.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    public static int Main(string[] args)
    {
        // Both stdout setups use UTF-8 without a byte order mark, so the first frame starts
        // directly with '{'. The replacement writer flushes after every write so each frame leaves
        // at once, and it ends lines with \n instead of \r\n.
        Console.OutputEncoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Stdout must be UTF-8; stderr is fine for free-form logs.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n",
        });

        // ReadLine splits on \n, \r or \r\n, so CRLF-terminated requests are read the same way.
        var stdin = new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8);

        try
        {
            // Exit code 0 means stdin reached end of input. 1 means an exception escaped the loop;
            // it is logged to stderr.
            RunStdinLoop(stdin);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[WinSidecar] fatal: {ex}");
            return 1;
        }
    }

    private static void RunStdinLoop(StreamReader stdin)
    {
        string? line;
        // ReadLine returns null at end of input, which is the only normal way the loop ends.
        while ((line = stdin.ReadLine()) != null)
        {
            // Blank lines are ignored without any response.
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Declared outside the try so the catch can still use an id that was read before a
            // later field failed.
            string id = string.Empty;
            string method = string.Empty;
            JsonNode? parameters = null;
            try
            {
                var node = JsonNode.Parse(line);
                // A valid non-object root lands here, such as [1,2], a bare string, or the literal
                // null. The regex can still find a quoted id inside an array: [{"id":"r1"}] gets
                // an error frame for r1.
                if (node is not JsonObject root)
                {
                    // Driver bails on missing `id`; salvage so it gets an error frame.
                    var salvaged = SalvageIdFromBadLine(line);
                    if (!string.IsNullOrEmpty(salvaged))
                        WriteError(salvaged, "PROTOCOL_ERROR", "JSON root must be an object");
                    continue;
                }

                // GetValue<string> throws InvalidOperationException for a non-string value. For
                // {"id":7} the id stays empty, the regex needs a quoted id, and the line is
                // dropped with a log. For {"id":"r2","method":3} the id is already set, so r2 gets
                // an error frame.
                id = root["id"]?.GetValue<string>() ?? string.Empty;
                method = root["method"]?.GetValue<string>() ?? string.Empty;
                parameters = root["params"];

                // Without an id there is nothing to address a response to, so the line is only
                // logged.
                if (id.Length == 0)
                {
                    Console.Error.WriteLine("[WinSidecar] line missing 'id'");
                    continue;
                }
                if (method.Length == 0)
                {
                    WriteError(id, "PROTOCOL_ERROR", "request missing 'method'");
                    continue;
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                // Recover id via regex if the envelope was unparseable.
                if (id.Length == 0)
                {
                    // Used when parsing itself failed. A truncated line such as
                    // {"id":"r3","method": still yields r3.
                    var salvaged = SalvageIdFromBadLine(line);
                    if (!string.IsNullOrEmpty(salvaged)) id = salvaged;
                }
                if (id.Length > 0)
                    WriteError(id, "PROTOCOL_ERROR", "invalid JSON: " + ex.Message);
                else
                    Console.Error.WriteLine("[WinSidecar] dropping malformed line (no id): " + ex.Message);
                continue;
            }

            try
            {
                // Handler exceptions become error frames here and the loop moves on to the next
                // line. A SidecarException keeps its own code, and anything unrecognized becomes
                // INTERNAL.
                Dispatch(id, method, parameters);
            }
            catch (SidecarException ex)
            {
                WriteError(id, ex.Code, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                WriteError(id, "PERMISSION_DENIED", ex.Message);
            }
            catch (TimeoutException ex)
            {
                WriteError(id, "TIMEOUT", ex.Message);
            }
            catch (Exception ex)
            {
                WriteError(id, "INTERNAL", ex.Message);
            }
        }
    }

    /// <summary>
    /// Each recognized method writes one frame. Adding a method here without adding it to the list
    /// in HandleDescribe leaves describe out of step with what is accepted.
    /// </summary>
    private static void Dispatch(string id, string method, JsonNode? parameters)
    {
        switch (method)
        {
            case "ping":
                WriteResult(id, HandlePing());
                break;

            case "describe":
                WriteResult(id, HandleDescribe());
                break;

            case "snapshot":
                WriteResult(id, A11yTreeBuilder.Snapshot(parameters));
                break;

            case "click":
                WriteResult(id, InputAndScreen.Click(parameters));
                break;

            case "type":
                WriteResult(id, InputAndScreen.Type(parameters));
                break;

            case "pressKey":
                WriteResult(id, InputAndScreen.PressKey(parameters));
                break;

            case "screenshot":
                WriteResult(id, InputAndScreen.Screenshot(parameters));
                break;

            case "launchApp":
                WriteResult(id, InputAndScreen.LaunchApp(parameters));
                break;

            case "findWindow":
                WriteResult(id, InputAndScreen.FindWindow(parameters));
                break;

            case "findElement":
            case "waitFor":
                // Implemented in the driver layer (a11y-selector); surface as
                // not-implemented so the driver can fall back.
                WriteError(id, "NOT_IMPLEMENTED",
                    $"method '{method}' is implemented in driver layer (a11y-selector); sidecar should not receive it");
                break;

            case "scroll":
                WriteResult(id, InputAndScreen.Scroll(parameters));
                break;

            case "drag":
                WriteResult(id, InputAndScreen.Drag(parameters));
                break;

            case "mouseMove":
                WriteResult(id, InputAndScreen.MouseMove(parameters));
                break;

            case "closeWindow":
                WriteResult(id, InputAndScreen.CloseWindow(parameters));
                break;

            case "killProcess":
                WriteResult(id, InputAndScreen.KillProcess(parameters));
                break;

            case "ocr":
                WriteResult(id, OcrEngine.Recognize(parameters));
                break;

            case "getElementAtPoint":
                WriteResult(id, A11yTreeBuilder.GetElementAtPoint(parameters));
                break;

            // The switch compares exactly, so case variants such as "Ping" also end up here.
            default:
                WriteError(id, "NOT_IMPLEMENTED", $"unknown method '{method}'");
                break;
        }
    }

    private static JsonNode HandlePing()
    {
        var now = DateTime.UtcNow;
        // Milliseconds since the Unix epoch, truncated toward zero by the cast, so 1.9 ms counts
        // as 1.
        long tsMs = (long)(now - DateTime.UnixEpoch).TotalMilliseconds;
        long uptimeMs = (long)(now - StartTime).TotalMilliseconds;
        return new JsonObject
        {
            ["ts"] = tsMs,
            ["uptimeMs"] = uptimeMs,
        };
    }

    /// <summary>
    /// Lists every name Dispatch accepts, including findElement and waitFor, which Dispatch answers
    /// with NOT_IMPLEMENTED.
    /// </summary>
    private static JsonNode HandleDescribe()
    {
        var methods = new JsonArray
        {
            "ping",
            "describe",
            "snapshot",
            "findElement",
            "waitFor",
            "click",
            "type",
            "pressKey",
            "screenshot",
            "launchApp",
            "findWindow",
            "scroll",
            "drag",
            "mouseMove",
            "closeWindow",
            "killProcess",
            "ocr",
            "getElementAtPoint",
        };
        // Fixed capability tags; nothing here checks them against what the handlers can do at
        // runtime.
        var caps = new JsonArray
        {
            "a11y-tree",
            "native-input",
            "window-manage",
            "app-launch",
            "ocr",
            "system-hit-test",
            "screen-capture",
        };
        return new JsonObject
        {
            ["schemaVersion"] = SchemaVersion,
            ["platform"] = "win32",
            ["version"] = SidecarVersion,
            ["methods"] = methods,
            ["capabilities"] = caps,
        };
    }

    /// <summary>
    /// Public, as is WriteError. Both build the envelope and send it through WriteLine and the
    /// stdout lock.
    /// </summary>
    public static void WriteResult(string id, JsonNode result)
    {
        var envelope = new JsonObject
        {
            ["id"] = id,
            ["ok"] = true,
            ["result"] = result,
        };
        WriteLine(envelope);
    }

    /// <summary>
    /// The code becomes error.code in the frame, for example PROTOCOL_ERROR or the code carried by
    /// a SidecarException.
    /// </summary>
    public static void WriteError(string id, string code, string message)
    {
        var envelope = new JsonObject
        {
            ["id"] = id,
            ["ok"] = false,
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
            },
        };
        WriteLine(envelope);
    }

    /// <summary>
    /// Finds the first "id": "..." pair with a non-empty quoted value anywhere in the raw text.
    /// Numeric or empty ids do not match and give null.
    /// </summary>
    private static string? SalvageIdFromBadLine(string line)
    {
        var match = Regex.Match(line, "\"id\"\\s*:\\s*\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static void WriteLine(JsonNode obj)
    {
        // Serialized before taking the lock, so only the write itself is held under it.
        var text = obj.ToJsonString(JsonWriteOptions);
        lock (StdoutLock)
        {
            Console.Out.WriteLine(text);
        }
    }
}

/// <summary>Maps onto defined driver error codes (contracts/errors.md).</summary>
internal sealed class SidecarException : Exception
{
    /// <summary>
    /// Copied into error.code of the response by RunStdinLoop.
    /// </summary>
    public string Code { get; }

    public SidecarException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Each factory fixes one code string. For example, NotFound("no window") reports NOT_FOUND
    /// with that message.
    /// </summary>
    public static SidecarException InvalidArgument(string m) => new("INVALID_ARGUMENT", m);
    public static SidecarException NotFound(string m) => new("NOT_FOUND", m);
    public static SidecarException NotImplemented(string m) => new("NOT_IMPLEMENTED", m);
    public static SidecarException PermissionDenied(string m) => new("PERMISSION_DENIED", m);
    public static SidecarException Internal(string m) => new("INTERNAL", m);
    public static SidecarException Timeout(string m) => new("TIMEOUT", m);
    public static SidecarException FocusDrifted(string m) => new("FOCUS_DRIFTED", m);
}

/// <summary>
/// Shorter aliases that delegate to the SidecarException factories and produce the same exceptions.
/// </summary>
internal static class Errors
{
    public static SidecarException Bad(string m) => SidecarException.InvalidArgument(m);
    public static SidecarException NotImpl(string m) => SidecarException.NotImplemented(m);
    public static SidecarException Internal(string m) => SidecarException.Internal(m);
    public static SidecarException PermissionDenied(string m) => SidecarException.PermissionDenied(m);
    public static SidecarException NotFound(string m) => SidecarException.NotFound(m);
    public static SidecarException FocusDrifted(string m) => SidecarException.FocusDrifted(m);
}
