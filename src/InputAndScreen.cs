/*
 * Native input (mouse and keyboard at screen coordinates), screen capture, and the window and
 * process jobs: launching a program, listing and closing top-level windows, ending a process.
 * Everything goes through FlaUI: Mouse, Keyboard and Capture for input and pixels, the UIA3
 * desktop's children for windows, and Application / System.Diagnostics.Process for processes.
 * Numbers are read the way A11yTreeBuilder reads them (TryReadDouble / TryReadInt), and bad input
 * surfaces as INVALID_ARGUMENT, a missing target as NOT_FOUND.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json.Nodes;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Capturing;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using FlaUI.UIA3;

namespace Cursor.Rpa.Sidecar;

internal static class InputAndScreen
{
    /// <summary>
    /// Key names pressKey accepts, compared case-insensitively: the named keys below, single
    /// letters and digits, and F1 through F12.
    /// </summary>
    private static readonly Dictionary<string, VirtualKeyShort> KeyMap = BuildKeyMap();

    private static readonly Dictionary<string, VirtualKeyShort> ModifierMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = VirtualKeyShort.CONTROL,
        ["alt"] = VirtualKeyShort.ALT,
        ["shift"] = VirtualKeyShort.SHIFT,
        ["win"] = VirtualKeyShort.LWIN,
    };

    /// <summary>Params: { x, y, button?: left|right|middle, clickCount?: 1|2 }</summary>
    public static JsonNode Click(JsonNode? @params)
    {
        var point = ReadPoint(@params, "x", "y", "click");
        var button = ReadButton(@params, "click");
        var clickCount = A11yTreeBuilder.TryReadInt(@params, "clickCount") ?? 1;
        if (clickCount != 1 && clickCount != 2)
            throw Errors.Bad("click.clickCount must be 1 or 2");

        if (clickCount == 2) Mouse.DoubleClick(point, button);
        else Mouse.Click(point, button);
        return new JsonObject
        {
            ["x"] = point.X,
            ["y"] = point.Y,
            ["button"] = ButtonName(button),
            ["clickCount"] = clickCount,
        };
    }

    /// <summary>Params: { x, y }</summary>
    public static JsonNode MouseMove(JsonNode? @params)
    {
        var point = ReadPoint(@params, "x", "y", "mouseMove");
        Mouse.MoveTo(point);
        return new JsonObject { ["x"] = point.X, ["y"] = point.Y };
    }

    /// <summary>
    /// Params: { x?, y?, deltaX?, deltaY? }. With x and y the pointer moves there first. Deltas are
    /// wheel notches with the Windows wheel's sign (positive deltaY scrolls up, positive deltaX
    /// right); a zero delta sends nothing for that axis.
    /// </summary>
    public static JsonNode Scroll(JsonNode? @params)
    {
        var result = new JsonObject();
        if (@params?["x"] != null || @params?["y"] != null)
        {
            var point = ReadPoint(@params, "x", "y", "scroll");
            Mouse.MoveTo(point);
            result["x"] = point.X;
            result["y"] = point.Y;
        }
        var deltaX = ReadOptionalFinite(@params, "deltaX", "scroll");
        var deltaY = ReadOptionalFinite(@params, "deltaY", "scroll");
        if (deltaY != 0) Mouse.Scroll(deltaY);
        if (deltaX != 0) Mouse.HorizontalScroll(deltaX);
        result["deltaX"] = deltaX;
        result["deltaY"] = deltaY;
        return result;
    }

    /// <summary>Params: { fromX, fromY, toX, toY, button? }</summary>
    public static JsonNode Drag(JsonNode? @params)
    {
        var from = ReadPoint(@params, "fromX", "fromY", "drag");
        var to = ReadPoint(@params, "toX", "toY", "drag");
        var button = ReadButton(@params, "drag");
        Mouse.Drag(from, to, button);
        return new JsonObject
        {
            ["fromX"] = from.X,
            ["fromY"] = from.Y,
            ["toX"] = to.X,
            ["toY"] = to.Y,
            ["button"] = ButtonName(button),
        };
    }

    /// <summary>Params: { text }. The result gives the number of characters typed, not the text.</summary>
    public static JsonNode Type(JsonNode? @params)
    {
        var text = @params?["text"]?.GetValue<string>() ?? throw Errors.Bad("type.text required (string)");
        Keyboard.Type(text);
        return new JsonObject { ["length"] = text.Length };
    }

    /// <summary>
    /// Params: { key, modifiers?: [ctrl, alt, shift, win] }. The modifiers go down in the given
    /// order, then the key, and all come up in reverse order.
    /// </summary>
    public static JsonNode PressKey(JsonNode? @params)
    {
        var key = @params?["key"]?.GetValue<string>() ?? throw Errors.Bad("pressKey.key required (string)");
        if (!KeyMap.TryGetValue(key, out var vk))
            throw Errors.Bad($"pressKey: unknown key '{key}'");

        var keys = new List<VirtualKeyShort>();
        var modifiers = new JsonArray();
        foreach (var node in @params?["modifiers"] as JsonArray ?? new JsonArray())
        {
            var name = node?.GetValue<string>() ?? string.Empty;
            if (!ModifierMap.TryGetValue(name, out var mod))
                throw Errors.Bad($"pressKey: unknown modifier '{name}'");
            keys.Add(mod);
            modifiers.Add(name.ToLowerInvariant());
        }
        keys.Add(vk);

        Keyboard.TypeSimultaneously(keys.ToArray());
        return new JsonObject { ["key"] = key, ["modifiers"] = modifiers };
    }

    /// <summary>
    /// Params: { region?: { x, y, w, h } }. Without a region the whole screen is captured.
    /// Result: { imagePngBase64, width, height }, the PNG that ocr takes as imagePngBase64.
    /// </summary>
    public static JsonNode Screenshot(JsonNode? @params)
    {
        var region = @params?["region"];
        CaptureImage image;
        if (region == null)
        {
            image = Capture.Screen();
        }
        else
        {
            var x = A11yTreeBuilder.TryReadInt(region, "x");
            var y = A11yTreeBuilder.TryReadInt(region, "y");
            var w = A11yTreeBuilder.TryReadInt(region, "w");
            var h = A11yTreeBuilder.TryReadInt(region, "h");
            if (x == null || y == null || w == null || h == null)
                throw Errors.Bad("screenshot.region needs x, y, w, h (numbers)");
            if (w <= 0 || h <= 0)
                throw Errors.Bad("screenshot.region.w/h must be positive");
            image = Capture.Rectangle(new Rectangle(x.Value, y.Value, w.Value, h.Value));
        }

        using (image)
        using (var ms = new MemoryStream())
        {
            image.Bitmap.Save(ms, ImageFormat.Png);
            return new JsonObject
            {
                ["imagePngBase64"] = Convert.ToBase64String(ms.ToArray()),
                ["width"] = image.Bitmap.Width,
                ["height"] = image.Bitmap.Height,
            };
        }
    }

    /// <summary>Params: { path, args?: string[] }. Result: { pid }.</summary>
    public static JsonNode LaunchApp(JsonNode? @params)
    {
        var path = @params?["path"]?.GetValue<string>();
        if (string.IsNullOrEmpty(path))
            throw Errors.Bad("launchApp.path required (string)");

        var startInfo = new ProcessStartInfo(path);
        foreach (var arg in @params?["args"] as JsonArray ?? new JsonArray())
            startInfo.ArgumentList.Add(arg?.GetValue<string>() ?? string.Empty);

        try
        {
            using var app = Application.Launch(startInfo);
            return new JsonObject { ["pid"] = app.ProcessId };
        }
        catch (Win32Exception ex)
        {
            throw Errors.NotFound($"launchApp: cannot start '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// Params: { title?, processId? }; the title matches as a case-insensitive substring.
    /// Result: { windows: [{ windowId, title, className, pid, bounds }] }, top-level windows only.
    /// </summary>
    public static JsonNode FindWindow(JsonNode? @params)
    {
        var title = @params?["title"]?.GetValue<string>();
        var processId = A11yTreeBuilder.TryReadInt(@params, "processId");

        using var automation = new UIA3Automation();
        var windows = new JsonArray();
        foreach (var window in automation.GetDesktop().FindAllChildren())
        {
            var name = window.Name ?? string.Empty;
            var pid = window.Properties.ProcessId.Value;
            if (title != null && !name.Contains(title, StringComparison.OrdinalIgnoreCase)) continue;
            if (processId != null && pid != processId) continue;

            var r = window.BoundingRectangle;
            windows.Add(new JsonObject
            {
                ["windowId"] = window.Properties.NativeWindowHandle.Value.ToInt64().ToString(),
                ["title"] = name,
                ["className"] = window.ClassName,
                ["pid"] = pid,
                ["bounds"] = new JsonObject { ["x"] = r.X, ["y"] = r.Y, ["w"] = r.Width, ["h"] = r.Height },
            });
        }
        if (windows.Count == 0)
            throw Errors.NotFound("no window");
        return new JsonObject { ["windows"] = windows };
    }

    /// <summary>Params: { windowId } as findWindow gives it. Result: { windowId, closed: true }.</summary>
    public static JsonNode CloseWindow(JsonNode? @params)
    {
        var windowId = @params?["windowId"]?.GetValue<string>() ?? throw Errors.Bad("closeWindow.windowId required (string)");
        if (!long.TryParse(windowId, out var handle))
            throw Errors.NotFound($"no window '{windowId}'");

        using var automation = new UIA3Automation();
        Window window;
        try
        {
            window = automation.FromHandle(new IntPtr(handle)).AsWindow();
        }
        catch
        {
            throw Errors.NotFound($"no window '{windowId}'");
        }
        window.Close();
        return new JsonObject { ["windowId"] = windowId, ["closed"] = true };
    }

    /// <summary>Params: { pid }. Result: { pid, killed: true }.</summary>
    public static JsonNode KillProcess(JsonNode? @params)
    {
        var pid = A11yTreeBuilder.TryReadInt(@params, "pid") ?? throw Errors.Bad("killProcess.pid required (number)");
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            throw Errors.NotFound($"no process {pid}");
        }
        using (process)
        {
            process.Kill();
            process.WaitForExit();
        }
        return new JsonObject { ["pid"] = pid, ["killed"] = true };
    }

    /// <summary>
    /// Reads two coordinates; a missing or non-finite one is INVALID_ARGUMENT. The casts truncate
    /// toward zero, as in getElementAtPoint.
    /// </summary>
    private static Point ReadPoint(JsonNode? @params, string xKey, string yKey, string method)
    {
        var x = A11yTreeBuilder.TryReadDouble(@params, xKey);
        var y = A11yTreeBuilder.TryReadDouble(@params, yKey);
        if (x == null || y == null || !double.IsFinite(x.Value) || !double.IsFinite(y.Value))
            throw Errors.Bad($"{method}.{xKey}/{yKey} required (number)");
        return new Point((int)x.Value, (int)y.Value);
    }

    /// <summary>An absent value reads as 0; a present one must be a finite number.</summary>
    private static double ReadOptionalFinite(JsonNode? @params, string key, string method)
    {
        if (@params?[key] == null) return 0;
        var value = A11yTreeBuilder.TryReadDouble(@params, key);
        if (value == null || !double.IsFinite(value.Value))
            throw Errors.Bad($"{method}.{key} must be a number");
        return value.Value;
    }

    private static MouseButton ReadButton(JsonNode? @params, string method)
    {
        var name = @params?["button"]?.GetValue<string>() ?? "left";
        return name switch
        {
            "left" => MouseButton.Left,
            "right" => MouseButton.Right,
            "middle" => MouseButton.Middle,
            _ => throw Errors.Bad($"{method}.button must be left, right or middle"),
        };
    }

    private static string ButtonName(MouseButton button) => button.ToString().ToLowerInvariant();

    private static Dictionary<string, VirtualKeyShort> BuildKeyMap()
    {
        var map = new Dictionary<string, VirtualKeyShort>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enter"] = VirtualKeyShort.RETURN,
            ["Tab"] = VirtualKeyShort.TAB,
            ["Escape"] = VirtualKeyShort.ESCAPE,
            ["Backspace"] = VirtualKeyShort.BACK,
            ["Delete"] = VirtualKeyShort.DELETE,
            ["ArrowLeft"] = VirtualKeyShort.LEFT,
            ["ArrowRight"] = VirtualKeyShort.RIGHT,
            ["ArrowUp"] = VirtualKeyShort.UP,
            ["ArrowDown"] = VirtualKeyShort.DOWN,
            ["Home"] = VirtualKeyShort.HOME,
            ["End"] = VirtualKeyShort.END,
            ["PageUp"] = VirtualKeyShort.PRIOR,
            ["PageDown"] = VirtualKeyShort.NEXT,
            ["Space"] = VirtualKeyShort.SPACE,
        };
        for (var c = 'A'; c <= 'Z'; c++) map[c.ToString()] = Enum.Parse<VirtualKeyShort>("KEY_" + c);
        for (var c = '0'; c <= '9'; c++) map[c.ToString()] = Enum.Parse<VirtualKeyShort>("KEY_" + c);
        for (var n = 1; n <= 12; n++) map["F" + n] = Enum.Parse<VirtualKeyShort>("F" + n);
        return map;
    }
}
