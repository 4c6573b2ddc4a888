/*
 * Checks the sidecar's line protocol: one JSON request per stdin line, answers in request order
 * tagged with the request id, and error codes for bad frames. Lines that are empty or carry no id
 * get no answer at all.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Cursor.Rpa.Sidecar.Tests.Sidecar;

namespace Cursor.Rpa.Sidecar.Tests;

public class ProtocolTests
{
    [Fact]
    public void PingAndDescribeAnswerInOrder()
    {
        var responses = Run(Request("p", "ping"), Request("d", "describe"));

        Assert.Equal(new[] { "p", "d" }, responses.Select(r => r["id"]!.GetValue<string>()));
        Assert.True(responses[0]["result"]!["ts"]!.GetValue<long>() > 0);
        Assert.True(responses[0]["result"]!["uptimeMs"]!.GetValue<long>() >= 0);
        var methods = responses[1]["result"]!["methods"]!.AsArray().Select(m => m!.GetValue<string>());
        // describe lists exactly 18 method names; adding or removing a method changes this count.
        Assert.Equal(18, methods.Count());
        Assert.Contains("getElementAtPoint", methods);
        Assert.Equal("1.2.0", responses[1]["result"]!["schemaVersion"]!.GetValue<string>());
    }

    [Fact]
    public void BadFramesGetErrorsAndLinesWithoutIdGetNone()
    {
        // Eight lines are sent but only six answers come back, because the empty line and the line
        // without an id are dropped silently.
        var responses = Run(
            "{\"id\":\"truncated\",\"method\":",
            "",
            "[{\"id\":\"array\"}]",
            "{\"method\":\"ping\"}",
            "{\"id\":\"nomethod\"}",
            "{\"id\":\"unknown\",\"method\":\"Ping\"}",
            Request("find", "findElement"),
            Request("wait", "waitFor"));

        var errors = responses.Select(r => (r["id"]!.GetValue<string>(), r["error"]!["code"]!.GetValue<string>()));
        // "Ping" differs from ping only in case and is still unknown, so method names are matched
        // case-sensitively.
        Assert.Equal(new[]
        {
            ("truncated", "PROTOCOL_ERROR"),
            ("array", "PROTOCOL_ERROR"),
            ("nomethod", "PROTOCOL_ERROR"),
            ("unknown", "NOT_IMPLEMENTED"),
            ("find", "NOT_IMPLEMENTED"),
            ("wait", "NOT_IMPLEMENTED"),
        }, errors);
        Assert.Contains("invalid JSON", responses[0]["error"]!["message"]!.GetValue<string>());
    }
}
