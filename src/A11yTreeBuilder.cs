/*
 * Captures the UI Automation tree under a chosen root (the foreground window, the desktop, or a
 * process's main window) as a flat JSON map of elements keyed by generated ids. It can also
 * hit-test a screen point and describe the single element found there, its control-view ancestors
 * and its process. Each entry point creates its own UIA3Automation and disposes it when the call
 * returns. Both share the recursive Walk builder, which numbers nodes through a Counter and stops
 * at node and depth limits. UIA property reads are wrapped so that a failing provider costs only
 * that field rather than the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;

namespace Cursor.Rpa.Sidecar;

/// <summary>
/// Builds TS-compatible a11y tree (schemaVersion 1.2.0) from UIA elements.
/// </summary>
internal static class A11yTreeBuilder
{
    /// <summary>
    /// Root is depth 0, so a limit of 25 keeps nodes at depths 0 through 24.
    /// </summary>
    private const int DefaultMaxDepth = 25;
    private const int DefaultMaxNodes = 5000;

    // String truncation limit (512 chars).
    private const int MaxA11yStringLen = 512;

    /// <summary>
    /// Resolves the root from params.scope, walks it into the elements map, and wraps the result
    /// with schema, timestamp and the effective scope, so defaults that were filled in are echoed
    /// back.
    /// </summary>
    public static JsonNode Snapshot(JsonNode @params)
    {
        var scope = @params?["scope"] as JsonObject;
        // A missing scope or scope.type falls back to the foreground window.
        var type = scope?["type"]?.GetValue<string>() ?? "foreground";
        // A maxNodes or maxDepth of 0 or less makes Walk return null for the root itself, which
        // ends in the "walk UIA failed" error below.
        var maxNodes = scope?["maxNodes"]?.GetValue<int?>() ?? DefaultMaxNodes;
        var maxDepth = scope?["maxDepth"]?.GetValue<int?>() ?? DefaultMaxDepth;

        using var automation = new UIA3Automation();
        // "window" and "app" both need scope.processId; without it they resolve to null and raise
        // NotFound.
        AutomationElement root = type switch
        {
            "foreground" => GetForegroundWindow(automation) ?? throw Errors.NotFound("no foreground window"),
            "desktop" => automation.GetDesktop(),
            "window" => GetWindowByScope(automation, scope) ?? throw Errors.NotFound("window scope not resolved"),
            "app" => GetAppRoot(automation, scope) ?? throw Errors.NotFound("app scope not resolved"),
            _ => throw Errors.Bad($"unknown scope.type '{type}'"),
        };

        var elements = new JsonObject();
        var counter = new Counter();
        // On success the root's id is always "d1", because the counter starts at zero and the root
        // is numbered first.
        var rootId = Walk(root, parentId: null, depth: 0, siblingIdx: 0, maxNodes, maxDepth, elements, counter);
        if (rootId == null)
            throw Errors.Internal("walk UIA failed");

        // Milliseconds since the Unix epoch, in UTC.
        var capturedAt = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;

        var scopeOut = new JsonObject { ["type"] = type };
        var procId = scope?["processId"]?.GetValue<int?>();
        if (procId.HasValue) scopeOut["processId"] = procId.Value;
        var windowId = scope?["windowId"]?.GetValue<string>();
        if (windowId != null) scopeOut["windowId"] = windowId;
        scopeOut["maxNodes"] = maxNodes;
        scopeOut["maxDepth"] = maxDepth;

        var snapshot = new JsonObject
        {
            ["schemaVersion"] = "1.2.0",
            ["surface"] = "desktop",
            ["platform"] = "win32",
            ["capturedAt"] = capturedAt,
            ["scope"] = scopeOut,
            ["rootElementId"] = rootId,
            ["elements"] = elements,
        };

        // The class name is preferred as frontmostWindowId, with the name as fallback. The title
        // is set only when a name is present, so the id can come from the class while the title
        // comes from the name.
        try
        {
            // ClassName/Name may throw for elements whose provider has gone away (e.g. desktop root
            // on UIA3 shell shutdown). Wrap in SafeGet and skip those fields when unavailable.
            var className = SafeGet(() => root.ClassName);
            var name = SafeGet(() => root.Name);
            if (!string.IsNullOrEmpty(className))
                snapshot["frontmostWindowId"] = className;
            else if (!string.IsNullOrEmpty(name))
                snapshot["frontmostWindowId"] = name;
            if (!string.IsNullOrEmpty(name))
                snapshot["frontmostWindowTitle"] = name;
        }
        catch
        {
            /* skip */
        }

        return snapshot;
    }

    /// <summary>
    /// Hit-test the desktop at the `(x, y)` global coordinates and return the L0 element at that
    /// point plus up to `includeAncestors` ancestors (nearest → root).
    ///
    /// Params: { x: number, y: number, includeAncestors?: number }
    /// Result: { element: L0Element | null, ancestors?: L0Element[], pid?: number, appName?: string }
    ///
    /// Note: the L0 element shape produced by `Walk` already includes states + role mapping
    /// (see `CollectStates` + `MapControlTypeToNeutralRole`).
    /// </summary>
    public static JsonNode GetElementAtPoint(JsonNode @params)
    {
        // Accepts a JSON number stored as double, int or long. NaN and infinities are rejected
        // along with missing keys.
        var x = TryReadDouble(@params, "x");
        var y = TryReadDouble(@params, "y");
        if (x == null || y == null || !double.IsFinite(x.Value) || !double.IsFinite(y.Value))
            throw Errors.Bad("getElementAtPoint.x/y required (number)");

        var includeAncestors = TryReadInt(@params, "includeAncestors") ?? 0;
        // Clamped to the range 0..32, so -5 becomes 0 and 100 becomes 32.
        var maxAncestors = Math.Max(0, Math.Min(includeAncestors, 32));

        using var automation = new UIA3Automation();
        AutomationElement? hit = null;
        try
        {
            // The cast truncates toward zero, so x = 10.9 hit-tests pixel 10.
            hit = automation.FromPoint(new System.Drawing.Point((int)x.Value, (int)y.Value));
        }
        catch
        {
            // A failed hit-test is reported as a null element rather than an error, matching the
            // no-hit case.
            return new JsonObject { ["element"] = null };
        }
        if (hit == null)
            return new JsonObject { ["element"] = null };

        var elements = new JsonObject();
        var counter = new Counter();
        // -1 means the position is unknown. Walk is given 0 instead, and the real value is put
        // back or removed below.
        var siblingIdx = SafeSiblingIndex(hit);
        // With maxNodes 1 the counter is already 1 after the hit element, so Walk's child loop
        // breaks at once and only this one element is built.
        var hitId = Walk(hit, parentId: null, depth: 0, siblingIdx: Math.Max(0, siblingIdx), maxNodes: 1, maxDepth: 1, elements: elements, counter: counter);
        if (hitId == null || elements[hitId] is not JsonObject hitElem)
            return new JsonObject { ["element"] = null };

        // Strip parentId/childIds — the result is a flat element, not a tree.
        var clean = hitElem.DeepClone() as JsonObject ?? new JsonObject();
        clean.Remove("parentId");
        clean.Remove("childIds");
        if (siblingIdx < 0) clean.Remove("siblingIndex");
        else clean["siblingIndex"] = siblingIdx;

        var result = new JsonObject { ["element"] = clean };

        // Ancestors: shallow walk via TreeWalker (control view). Each ancestor is serialised via
        // the same Walk(...) builder with parentId/childIds stripped.
        if (maxAncestors > 0)
        {
            var ancestors = new JsonArray();
            try
            {
                // The same control-view walker kind that SafeSiblingIndex uses, so ancestor
                // sibling indices follow the same parent relation.
                var walker = automation.TreeWalkerFactory.GetControlViewWalker();
                var cur = SafeWalkParent(walker, hit);
                // Ends at the tree root, where GetParent yields null, at the first failed parent
                // lookup, or once the cap is reached. The list is therefore ordered nearest
                // ancestor first.
                while (cur != null && ancestors.Count < maxAncestors)
                {
                    var curSibIdx = SafeSiblingIndex(cur);
                    // Each ancestor gets its own map and counter, so every ancestor's id is "d1",
                    // the same as the hit element's. These ids do not tell the entries apart.
                    var ancElements = new JsonObject();
                    var ancCounter = new Counter();
                    var ancId = Walk(cur, parentId: null, depth: 0, siblingIdx: Math.Max(0, curSibIdx), maxNodes: 1, maxDepth: 1, elements: ancElements, counter: ancCounter);
                    if (ancId != null && ancElements[ancId] is JsonObject ancElem)
                    {
                        var ancClean = ancElem.DeepClone() as JsonObject ?? new JsonObject();
                        ancClean.Remove("parentId");
                        ancClean.Remove("childIds");
                        if (curSibIdx < 0) ancClean.Remove("siblingIndex");
                        else ancClean["siblingIndex"] = curSibIdx;
                        ancestors.Add(ancClean);
                    }
                    cur = SafeWalkParent(walker, cur);
                }
            }
            catch
            {
                /* ignore ancestor walk failures */
            }
            if (ancestors.Count > 0)
                result["ancestors"] = ancestors;
        }

        // Process info of the hit element.
        try
        {
            var pid = hit.Properties.ProcessId.Value;
            // A pid of 0 or less is treated as absent, and neither pid nor appName is written.
            if (pid > 0)
            {
                result["pid"] = pid;
                try
                {
                    using var proc = System.Diagnostics.Process.GetProcessById(pid);
                    var name = proc.ProcessName;
                    if (!string.IsNullOrEmpty(name))
                        result["appName"] = name;
                }
                catch
                {
                    /* process may have exited between hit-test and lookup */
                }
            }
        }
        catch
        {
            /* ignore */
        }

        return result;
    }

    /// <summary>
    /// Returns the element's index among its control-view parent's children. It returns -1 when
    /// there is no parent (for example at the desktop root), when no sibling matches, or when any
    /// lookup fails. It enumerates every sibling, so the cost grows with the parent's child count.
    /// </summary>
    private static int SafeSiblingIndex(AutomationElement el)
    {
        try
        {
            var walker = el.Automation.TreeWalkerFactory.GetControlViewWalker();
            var parent = walker.GetParent(el);
            if (parent == null) return -1;
            var siblings = parent.FindAllChildren();
            for (var i = 0; i < siblings.Length; i++)
            {
                try
                {
                    // A sibling whose comparison throws is skipped, so one failing element does
                    // not hide a later match.
                    if (siblings[i] != null && siblings[i].Equals(el))
                        return i;
                }
                catch
                {
                    /* keep scanning */
                }
            }
            return -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Turns a failing parent lookup into null, which ends the ancestor loop the same way reaching
    /// the root does.
    /// </summary>
    private static AutomationElement? SafeWalkParent(ITreeWalker walker, AutomationElement el)
    {
        try
        {
            return walker.GetParent(el);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Read a numeric value from JsonNode params; returns null if missing/invalid.</summary>
    internal static double? TryReadDouble(JsonNode? root, string key)
    {
        try
        {
            var node = root?[key];
            if (node == null) return null;
            // System.Text.Json represents numbers as JsonValue with double/int kinds.
            if (node is JsonValue v)
            {
                // Tries double first, then int and long, so a numeric value that converts to only
                // one of these types still reads. Strings and other kinds return null.
                if (v.TryGetValue<double>(out var d)) return d;
                if (v.TryGetValue<int>(out var i)) return i;
                if (v.TryGetValue<long>(out var l)) return l;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    internal static int? TryReadInt(JsonNode? root, string key)
    {
        try
        {
            var node = root?[key];
            if (node == null) return null;
            if (node is JsonValue v)
            {
                // A fractional double is truncated toward zero, so 2.9 reads as 2.
                if (v.TryGetValue<int>(out var i)) return i;
                if (v.TryGetValue<long>(out var l)) return (int)l;
                if (v.TryGetValue<double>(out var d)) return (int)d;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One instance is shared across the whole recursion. Value counts the nodes created so far and
    /// is checked against maxNodes, and Next both increments it and formats the id: the first call
    /// returns "d1", then "d2".
    /// </summary>
    private sealed class Counter
    {
        public int Value;
        public string Next() => $"d{++Value}";
    }

    /// <summary>
    /// Recursive UIA-tree walker. Builds a flat L0 element map keyed by neutral id (`d1`, `d2`, …)
    /// with one JSON object per node, and returns the root's id.
    ///
    /// Each element carries:
    ///   - role (mapped from UIA ControlType),
    ///   - states (enabled/disabled, focused, selected),
    ///   - name + description (truncated at 512 chars),
    ///   - bounds (when BoundingRectangle is non-empty),
    ///   - value (when ValuePattern is available),
    ///   - WinUIA11yExt under `raw.win` (AutomationId, ControlType, ClassName),
    ///   - `isSecureField` when the class name looks like a password field.
    /// </summary>
    private static string? Walk(
        AutomationElement el,
        string? parentId,
        int depth,
        int siblingIdx,
        int maxNodes,
        int maxDepth,
        JsonObject elements,
        Counter counter)
    {
        // Both limits are checked before an id is taken, so at most maxNodes ids are produced. A
        // null return tells the caller to leave the node out of childIds.
        if (counter.Value >= maxNodes) return null;
        if (depth >= maxDepth) return null;

        // Ids are assigned in preorder: the root is d1, its first child d2, and that child's first
        // child d3. The element is stored in the map only after its children, so the map's
        // insertion order runs children before parents.
        var id = counter.Next();
        var elem = new JsonObject
        {
            ["id"] = id,
            ["role"] = MapControlTypeToNeutralRole(el),
            ["states"] = CollectStates(el),
            ["siblingIndex"] = siblingIdx,
        };
        // Only the root of a walk has no parentId.
        if (parentId != null) elem["parentId"] = parentId;

        // Name / Description
        var name = SafeGet(() => el.Name);
        if (!string.IsNullOrEmpty(name))
            elem["name"] = TruncateA11yString(name);
        var description = SafeGet(() => el.HelpText);
        if (!string.IsNullOrEmpty(description))
            elem["description"] = TruncateA11yString(description);

        // Value from ValuePattern (if available)
        try
        {
            var valuePattern = el.Patterns?.Value?.PatternOrDefault;
            if (valuePattern != null)
            {
                var val = valuePattern.Value;
                // Empty values are skipped, and non-empty ones are truncated like name and
                // description.
                if (!string.IsNullOrEmpty((string?)val))
                    elem["value"] = TruncateA11yString((string)val);
            }
        }
        catch
        {
            /* ValuePattern not supported — skip */
        }

        // Bounds: only emitted when the element has a non-empty rectangle.
        var bounds = SafeGetBounds(el);
        // Zero or negative width or height leaves bounds out entirely rather than emitting a
        // degenerate box.
        if (bounds != null)
            elem["bounds"] = bounds;

        // WinUIA11yExt
        var raw = new JsonObject();
        var win = new JsonObject();
        var automationId = SafeGet(() => el.AutomationId);
        if (!string.IsNullOrEmpty(automationId))
            win["automationId"] = automationId;
        // The ControlType enum member name, such as "Button", kept next to the mapped neutral
        // role.
        var controlType = SafeGet(() => el.ControlType.ToString());
        if (!string.IsNullOrEmpty(controlType))
            win["controlType"] = controlType;
        var className = SafeGet(() => el.ClassName);
        if (!string.IsNullOrEmpty(className))
            win["className"] = className;
        // raw.win is added only when at least one of the three fields was readable.
        if (win.Count > 0)
        {
            raw["win"] = win;
            elem["raw"] = raw;
        }

        // This is a case-insensitive substring test on the class name: "PasswordBox" upper-cases
        // to "PASSWORDBOX", which contains "PASSWORD".
        if (!string.IsNullOrEmpty(className))
        {
            // Detect secure (password) fields
            var upper = className!.ToUpperInvariant();
            if (upper.Contains("PASSWORD") || upper.Contains("PWD") || upper.Contains("SECURE"))
                elem["isSecureField"] = true;
        }

        // If the children cannot be read, the list is empty and the element becomes a leaf without
        // childIds.
        var children = SafeGetChildren(el);
        var childIds = new JsonArray();
        for (int i = 0; i < children.Count; i++)
        {
            // Stops partway through a sibling list once the node budget is used up. The
            // siblingIndex passed down is the child's position in the full FindAllChildren list.
            if (counter.Value >= maxNodes) break;
            // A null childId comes from the depth or node limit, and that child is not listed.
            var childId = Walk(children[i], id, depth + 1, i, maxNodes, maxDepth, elements, counter);
            if (childId != null) childIds.Add(childId);
        }
        if (childIds.Count > 0) elem["childIds"] = childIds;

        elements[id] = elem;

        return id;
    }

    /// <summary>Map UIA ControlType to L0-neutral role.</summary>
    private static string MapControlTypeToNeutralRole(AutomationElement el)
    {
        // A failed read returns the enum's default value. Control types not listed here, such as
        // SplitButton, map to "unknown".
        var ct = SafeGet(() => el.ControlType);
        return ct switch
        {
            ControlType.Button => "button",
            ControlType.CheckBox => "checkbox",
            ControlType.RadioButton => "radio",
            ControlType.Edit or ControlType.Document => "textbox",
            ControlType.ComboBox => "combobox",
            ControlType.List => "list",
            ControlType.ListItem => "listitem",
            ControlType.Tree => "tree",
            ControlType.TreeItem => "treeitem",
            ControlType.Tab => "tablist",
            ControlType.TabItem => "tab",
            ControlType.Menu => "menu",
            ControlType.MenuBar => "menubar",
            ControlType.MenuItem => "menuitem",
            ControlType.Hyperlink => "link",
            ControlType.Image => "image",
            ControlType.Text => "text",
            ControlType.Header => "heading",
            ControlType.Table or ControlType.DataGrid => "table",
            ControlType.DataItem => "row",
            ControlType.Slider => "slider",
            ControlType.ProgressBar => "progressbar",
            ControlType.ScrollBar => "scrollbar",
            ControlType.ToolBar => "toolbar",
            ControlType.Window => "window",
            ControlType.Pane or ControlType.Group => "group",
            ControlType.StatusBar => "statusbar",
            ControlType.TitleBar => "titlebar",
            _ => "unknown"
        };
    }

    /// <summary>Collect element states: enabled/disabled, focused, selected.</summary>
    private static JsonArray CollectStates(AutomationElement el)
    {
        // Each probe is independent, so if IsEnabled throws the array holds neither "enabled" nor
        // "disabled", while focus and selection can still appear.
        var states = new JsonArray();
        try
        {
            var isEnabled = el.IsEnabled;
            states.Add(isEnabled ? "enabled" : "disabled");
        }
        catch { }

        try
        {
            if (el.Properties.HasKeyboardFocus.Value)
                states.Add("focused");
        }
        catch { }

        try
        {
            var selectionItem = el.Patterns?.SelectionItem?.PatternOrDefault;
            // Only elements that expose the SelectionItem pattern can report "selected".
            if (selectionItem != null && selectionItem.IsSelected.Value)
                states.Add("selected");
        }
        catch { }

        return states;
    }

    private static JsonObject? SafeGetBounds(AutomationElement el)
    {
        try
        {
            var r = el.BoundingRectangle;
            // Collapsed or empty rectangles are rejected here, so bounds never has a zero or
            // negative size.
            if (r.Width <= 0 || r.Height <= 0)
                return null;
            return new JsonObject { ["x"] = r.X, ["y"] = r.Y, ["w"] = r.Width, ["h"] = r.Height };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Wrap UIA property accessor in try/catch.</summary>
    private static T? SafeGet<T>(Func<T> fn)
    {
        // Any exception becomes default(T): null for strings, and the zero value for value types
        // such as ControlType.
        try { return fn(); }
        catch { return default; }
    }

    /// <summary>Truncate .NET string at 512 chars, appending a truncation marker.</summary>
    private static string TruncateA11yString(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (s.Length <= MaxA11yStringLen) return s;
        // A 600-character string becomes its first 512 characters plus "... (truncated, total=600
        // chars)", so the result is longer than 512.
        return s[..MaxA11yStringLen] + "... (truncated, total=" + s.Length + " chars)";
    }

    private static IReadOnlyList<AutomationElement> SafeGetChildren(AutomationElement el)
    {
        try { return el.FindAllChildren(); }
        catch { return Array.Empty<AutomationElement>(); }
    }

    /// <summary>Get foreground window via Win32 GetForegroundWindow → UIA AutomationElement.</summary>
    private static AutomationElement? GetForegroundWindow(UIA3Automation automation)
    {
        try
        {
            // The order of attempts is: the Win32 foreground handle, then the focused element as a
            // Window, then the focused element itself, then the desktop. The caller's NotFound
            // therefore surfaces only when every step gives null or fails.
            var hwnd = NativeGetForegroundWindow();
            if (hwnd != IntPtr.Zero)
            {
                var element = automation.FromHandle(hwnd);
                if (element != null) return element;
            }
        }
        catch { }

        try
        {
            // Fallback: use UIA focused element
            var focused = automation.FocusedElement().AsWindow();
            // If the window conversion yields null, the plain focused element is used instead.
            return focused ?? automation.FocusedElement();
        }
        catch
        {
            try { return automation.GetDesktop(); }
            catch { return null; }
        }
    }

    /// <summary>Resolve a window by processId (look up main window of that process).</summary>
    private static AutomationElement? GetWindowByScope(UIA3Automation automation, JsonObject? scope)
    {
        var processId = scope?["processId"]?.GetValue<int?>();
        if (processId == null) return null;
        try
        {
            // Attaches to the process by id and waits up to two seconds for a main window. Any
            // failure, such as an exited process or a missing window, returns null. Disposing the
            // application releases its process handle only; the process keeps running.
            using var app = FlaUI.Core.Application.Attach(processId.Value);
            return app.GetMainWindow(automation, TimeSpan.FromSeconds(2));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolve the app root for a process.
    /// </summary>
    private static AutomationElement? GetAppRoot(UIA3Automation automation, JsonObject? scope)
    {
        // The app scope resolves exactly like the window scope, so it also needs processId and has
        // no fallback.
        var processId = scope?["processId"]?.GetValue<int?>();
        if (processId != null)
            return GetWindowByScope(automation, scope);
        return null;
    }

    /// <summary>
    /// The Win32 call returns a zero handle when there is no foreground window, which
    /// GetForegroundWindow checks before calling FromHandle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr NativeGetForegroundWindow();
}
