// Stand-in for Windows UI Automation (FlaUI.Core elements) on hosts without Windows: it is not
// FlaUI. An element is a node of the stand-in desktop's JSON tree; see Automation.cs beside it.
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using FlaUI.Core.Definitions;

namespace FlaUI.Core.Definitions
{
    public enum ControlType
    {
        Unknown,
        Button,
        CheckBox,
        ComboBox,
        DataGrid,
        DataItem,
        Document,
        Edit,
        Group,
        Header,
        Hyperlink,
        Image,
        List,
        ListItem,
        Menu,
        MenuBar,
        MenuItem,
        Pane,
        ProgressBar,
        RadioButton,
        ScrollBar,
        Slider,
        SplitButton,
        StatusBar,
        Tab,
        TabItem,
        Table,
        Text,
        TitleBar,
        ToolBar,
        Tree,
        TreeItem,
        Window,
    }
}

namespace FlaUI.Core
{
    public sealed class AutomationProperty<T>
    {
        internal AutomationProperty(T value) => Value = value;

        public T Value { get; }
    }
}

namespace FlaUI.Core.AutomationElements
{
    public class AutomationElement
    {
        internal AutomationElement(AutomationBase automation, JsonObject node)
        {
            Automation = automation;
            Node = node;
        }

        internal JsonObject Node { get; }

        public AutomationBase Automation { get; }

        public string? Name => Text("name");
        public string? HelpText => Text("helpText");
        public string? AutomationId => Text("automationId");
        public string? ClassName => Text("className");
        public ControlType ControlType => Enum.Parse<ControlType>(Text("controlType") ?? nameof(ControlType.Unknown));
        public Rectangle BoundingRectangle => StandInDesktop.Bounds(Node);
        public bool IsEnabled => Node["enabled"]?.GetValue<bool>() ?? true;

        public ElementProperties Properties => new(this);
        public ElementPatterns Patterns => new(Node);

        public AutomationElement[] FindAllChildren() =>
            StandInDesktop.Children(Node).Select(n => new AutomationElement(Automation, n)).ToArray();

        public Window AsWindow() => new(Automation, Node);

        public override bool Equals(object? obj) => obj is AutomationElement other && ReferenceEquals(other.Node, Node);

        public override int GetHashCode() => Node.GetHashCode();

        private string? Text(string key) => Node[key]?.GetValue<string>();

        public sealed class ElementProperties
        {
            private readonly AutomationElement _element;

            internal ElementProperties(AutomationElement element) => _element = element;

            public AutomationProperty<bool> HasKeyboardFocus => new(_element.Node["focused"]?.GetValue<bool>() ?? false);

            /// <summary>The nearest processId on the element or its ancestors, as a window's controls share its process.</summary>
            public AutomationProperty<int> ProcessId
            {
                get
                {
                    for (var n = _element.Node; n != null; n = StandInDesktop.Parent(n))
                        if (n["processId"] is JsonNode pid) return new(pid.GetValue<int>());
                    return new(0);
                }
            }

            public AutomationProperty<IntPtr> NativeWindowHandle => new(new IntPtr(_element.Node["handle"]?.GetValue<long>() ?? 0));
        }

        /// <summary>Value exists where the element has a value, SelectionItem where it has selected.</summary>
        public sealed class ElementPatterns
        {
            private readonly JsonObject _node;

            internal ElementPatterns(JsonObject node) => _node = node;

            public Pattern<ValuePattern> Value =>
                new(_node["value"] is JsonNode v ? new ValuePattern(v.GetValue<string>()) : null);

            public Pattern<SelectionItemPattern> SelectionItem =>
                new(_node["selected"] is JsonNode s ? new SelectionItemPattern(new(s.GetValue<bool>())) : null);
        }

        public sealed record Pattern<T>(T? PatternOrDefault) where T : class;

        public sealed record ValuePattern(string Value);

        public sealed record SelectionItemPattern(AutomationProperty<bool> IsSelected);
    }

    public sealed class Window : AutomationElement
    {
        internal Window(AutomationBase automation, JsonObject node) : base(automation, node)
        {
        }

        /// <summary>Removes the window from the stand-in desktop.</summary>
        public void Close()
        {
            (Node.Parent as JsonArray)?.Remove(Node);
            Console.Error.WriteLine($"[stand-in] window closed: {Name}");
        }
    }
}
