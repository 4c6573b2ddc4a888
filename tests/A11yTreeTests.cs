using System.Text.Json.Nodes;
using Xunit;
using static Cursor.Rpa.Sidecar.Tests.Sidecar;

namespace Cursor.Rpa.Sidecar.Tests;

public class A11yTreeTests
{
    /// <summary>
    /// Single throws when no element or more than one carries the name, so every name looked up
    /// here must be unique in the snapshot; elements without a name compare as null and never
    /// match.
    /// </summary>
    private static JsonObject ByName(JsonObject snapshot, string name) =>
        snapshot["elements"]!.AsObject().Select(e => e.Value!.AsObject()).Single(e => e["name"]?.GetValue<string>() == name);

    /// <summary>
    /// The states come back as an ordered array, so assertions such as enabled then focused also
    /// fix the order the sidecar writes them in.
    /// </summary>
    private static string[] States(JsonObject element) => element["states"]!.AsArray().Select(s => s!.GetValue<string>()).ToArray();

    [Fact]
    public void SnapshotOfAProcessWindowMapsRolesStatesAndFields()
    {
        // The doubled braces are literal braces in the interpolated string; WindowPid is the
        // process id Sidecar wrote into the first desktop window, so this scope finds that window.
        var snapshot = Ok("snapshot", $"{{\"scope\":{{\"type\":\"window\",\"processId\":{WindowPid}}}}}");

        Assert.Equal(8, snapshot["elements"]!.AsObject().Count);
        var window = snapshot["elements"]!["d1"]!.AsObject();
        Assert.Equal("window", window["role"]!.GetValue<string>());
        Assert.Equal(5, window["childIds"]!.AsArray().Count);
        Assert.Equal("NotesWindow", snapshot["frontmostWindowId"]!.GetValue<string>());

        var user = ByName(snapshot, "User name");
        Assert.Equal(new[] { "enabled", "focused" }, States(user));
        Assert.Equal("alice", user["value"]!.GetValue<string>());
        Assert.Equal("userName", user["raw"]!["win"]!["automationId"]!.GetValue<string>());
        Assert.Equal(300, user["bounds"]!["w"]!.GetValue<int>());
        // isSecureField is present only on the password field; on other fields the key is left
        // out, so reading it gives null.
        Assert.Equal(true, ByName(snapshot, "Password")["isSecureField"]?.GetValue<bool>());
        Assert.Null(user["isSecureField"]);
        Assert.Equal(new[] { "disabled" }, States(ByName(snapshot, "Remember me")));
        Assert.Equal(new[] { "enabled", "selected" }, States(ByName(snapshot, "Local")));
        Assert.Equal(new[] { "enabled" }, States(ByName(snapshot, "Remote")));
        Assert.Equal("Signs in with the name and password", ByName(snapshot, "Sign in")["description"]!.GetValue<string>());
    }

    [Fact]
    public void SnapshotLimitsAndScopeErrors()
    {
        // A desktop scope with maxDepth 2 yields 3 elements, and the limit is echoed back under
        // scope.
        var shallow = Ok("snapshot", "{\"scope\":{\"type\":\"desktop\",\"maxDepth\":2}}");
        Assert.Equal(3, shallow["elements"]!.AsObject().Count);
        Assert.Equal(2, shallow["scope"]!["maxDepth"]!.GetValue<int>());

        var few = Ok("snapshot", "{\"scope\":{\"type\":\"desktop\",\"maxNodes\":4}}");
        // The keys are sorted with Order before comparing, so the check ignores the order of the
        // elements object and only fixes which four ids survive maxNodes 4.
        Assert.Equal(new[] { "d1", "d2", "d3", "d4" }, few["elements"]!.AsObject().Select(e => e.Key).Order());

        // An unknown scope type is an invalid argument, while a window scope without processId and
        // an app scope for pid 1 are well formed but match nothing.
        Assert.Equal("INVALID_ARGUMENT", Error("snapshot", "{\"scope\":{\"type\":\"screen\"}}"));
        Assert.Equal("NOT_FOUND", Error("snapshot", "{\"scope\":{\"type\":\"window\"}}"));
        Assert.Equal("NOT_FOUND", Error("snapshot", "{\"scope\":{\"type\":\"app\",\"processId\":1}}"));
    }

    [Fact]
    public void ElementAtPointHasAncestorsAndProcess()
    {
        // Asking for up to 5 ancestors returns only two here, because the chain ends at the
        // Desktop root.
        var result = Ok("getElementAtPoint", "{\"x\":130.9,\"y\":260,\"includeAncestors\":5}");

        Assert.Equal("Sign in", result["element"]!["name"]!.GetValue<string>());
        Assert.Equal(2, result["element"]!["siblingIndex"]!.GetValue<int>());
        Assert.Null(result["element"]!["parentId"]);
        var ancestors = result["ancestors"]!.AsArray().Select(a => a!["name"]!.GetValue<string>());
        Assert.Equal(new[] { "Sign in - Notes", "Desktop" }, ancestors);
        Assert.Equal(WindowPid, result["pid"]!.GetValue<int>());
        Assert.False(string.IsNullOrEmpty(result["appName"]?.GetValue<string>()));
    }

    [Fact]
    public void ElementAtPointOffTheDesktopOrWithoutCoordinates()
    {
        // A point outside the desktop is not an error: the call succeeds with a null element,
        // whereas a missing x is rejected.
        Assert.Null(Ok("getElementAtPoint", "{\"x\":5000,\"y\":5}")["element"]);
        Assert.Equal("INVALID_ARGUMENT", Error("getElementAtPoint", "{\"y\":5}"));
    }
}
