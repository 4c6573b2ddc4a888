// Stand-in for Windows UI Automation (FlaUI.UIA3 / FlaUI.Core) on hosts without Windows: it is not
// FlaUI. Its desktop is a tree of elements read from a JSON file: $WINSIDECAR_DESKTOP when set,
// else desktop.json beside the program (stubs/desktop.json). Only the members src/ calls exist.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using FlaUI.Core.AutomationElements;

namespace FlaUI.Core
{
    /// <summary>The stand-in desktop: one tree per process, so a closed window stays closed.</summary>
    internal static class StandInDesktop
    {
        private static JsonObject? _root;

        public static JsonObject Root => _root ??= Load();

        private static JsonObject Load()
        {
            var path = Environment.GetEnvironmentVariable("WINSIDECAR_DESKTOP");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "desktop.json");
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new InvalidDataException($"{path}: the desktop must be a JSON object");
        }

        /// <summary>The element's node and every node below it, parents before children.</summary>
        public static IEnumerable<JsonObject> Preorder(JsonObject node)
        {
            yield return node;
            foreach (var child in Children(node))
                foreach (var n in Preorder(child))
                    yield return n;
        }

        public static JsonObject[] Children(JsonObject node) =>
            (node["children"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();

        /// <summary>Null at the desktop root, whose JSON parent is no element.</summary>
        public static JsonObject? Parent(JsonObject node) => node.Parent?.Parent as JsonObject;

        public static Rectangle Bounds(JsonObject node)
        {
            var b = node["bounds"];
            if (b == null) return Rectangle.Empty;
            return new Rectangle(b["x"]!.GetValue<int>(), b["y"]!.GetValue<int>(), b["w"]!.GetValue<int>(), b["h"]!.GetValue<int>());
        }
    }

    public interface ITreeWalker
    {
        AutomationElement? GetParent(AutomationElement element);
    }

    public sealed class TreeWalkerFactory
    {
        private readonly AutomationBase _automation;

        internal TreeWalkerFactory(AutomationBase automation) => _automation = automation;

        public ITreeWalker GetControlViewWalker() => new ParentWalker(_automation);

        private sealed class ParentWalker : ITreeWalker
        {
            private readonly AutomationBase _automation;

            public ParentWalker(AutomationBase automation) => _automation = automation;

            public AutomationElement? GetParent(AutomationElement element)
            {
                var parent = StandInDesktop.Parent(element.Node);
                return parent == null ? null : new AutomationElement(_automation, parent);
            }
        }
    }

    public abstract class AutomationBase : IDisposable
    {
        protected AutomationBase() => TreeWalkerFactory = new TreeWalkerFactory(this);

        public TreeWalkerFactory TreeWalkerFactory { get; }

        public AutomationElement GetDesktop() => new(this, StandInDesktop.Root);

        /// <summary>The first element marked focused, else the desktop.</summary>
        public AutomationElement FocusedElement()
        {
            var focused = StandInDesktop.Preorder(StandInDesktop.Root)
                .FirstOrDefault(n => n["focused"]?.GetValue<bool>() == true);
            return new AutomationElement(this, focused ?? StandInDesktop.Root);
        }

        /// <summary>The deepest element whose bounds hold the point; the first sibling wins, as the topmost.</summary>
        public AutomationElement? FromPoint(Point point)
        {
            var root = StandInDesktop.Root;
            if (!StandInDesktop.Bounds(root).Contains(point)) return null;
            var hit = root;
            JsonObject? child;
            while ((child = StandInDesktop.Children(hit).FirstOrDefault(c => StandInDesktop.Bounds(c).Contains(point))) != null)
                hit = child;
            return new AutomationElement(this, hit);
        }

        /// <summary>Throws for a handle that no element carries, as UI Automation does.</summary>
        public AutomationElement FromHandle(IntPtr hwnd)
        {
            var node = StandInDesktop.Preorder(StandInDesktop.Root)
                .FirstOrDefault(n => n["handle"]?.GetValue<long>() == hwnd.ToInt64());
            return node == null
                ? throw new ArgumentException($"no element has handle {hwnd}")
                : new AutomationElement(this, node);
        }

        public void Dispose()
        {
        }
    }
}

namespace FlaUI.UIA3
{
    public sealed class UIA3Automation : FlaUI.Core.AutomationBase
    {
    }
}
