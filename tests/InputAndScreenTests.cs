/*
 * Drives the sidecar's pointer, keyboard, window, process, screenshot and OCR methods and checks
 * their results and error codes. Many checks compare the whole result as a JSON string, so key
 * order and the defaults the sidecar fills in are part of what is tested. The window and process
 * tests send several requests to one sidecar through Run, so a later request sees what an earlier
 * one changed.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Cursor.Rpa.Sidecar.Tests.Sidecar;

namespace Cursor.Rpa.Sidecar.Tests;

public class InputAndScreenTests
{
    [Fact]
    public void PointerJobsEchoWhatWasDone()
    {
        var click = Ok("click", "{\"x\":130.7,\"y\":260,\"button\":\"right\",\"clickCount\":2}");
        // x 130.7 comes back as 130, not 131, so pointer coordinates are cut rather than rounded.
        Assert.Equal("{\"x\":130,\"y\":260,\"button\":\"right\",\"clickCount\":2}", click.ToJsonString());
        Assert.Equal("{\"x\":5,\"y\":6}", Ok("mouseMove", "{\"x\":5,\"y\":6}").ToJsonString());
        // deltaX was not sent and is echoed as 0.
        Assert.Equal("{\"x\":1,\"y\":2,\"deltaX\":0,\"deltaY\":-3}", Ok("scroll", "{\"x\":1,\"y\":2,\"deltaY\":-3}").ToJsonString());
        var drag = Ok("drag", "{\"fromX\":1,\"fromY\":2,\"toX\":3,\"toY\":4,\"button\":\"middle\"}");
        Assert.Equal("{\"fromX\":1,\"fromY\":2,\"toX\":3,\"toY\":4,\"button\":\"middle\"}", drag.ToJsonString());
    }

    /// <summary>
    /// Each row either leaves out a required field, uses a value the sidecar does not accept (back
    /// button, clickCount 3, the Hyper key, the meta modifier, a zero-width region), or gives a
    /// string where a number is needed.
    /// </summary>
    [Theory]
    [InlineData("click", "{\"x\":1}")]
    [InlineData("click", "{\"x\":1,\"y\":2,\"button\":\"back\"}")]
    [InlineData("click", "{\"x\":1,\"y\":2,\"clickCount\":3}")]
    [InlineData("scroll", "{\"x\":1}")]
    [InlineData("scroll", "{\"deltaY\":\"down\"}")]
    [InlineData("drag", "{\"fromX\":1,\"fromY\":2,\"toX\":3}")]
    [InlineData("pressKey", "{\"key\":\"Hyper\"}")]
    [InlineData("pressKey", "{\"key\":\"a\",\"modifiers\":[\"meta\"]}")]
    [InlineData("type", "{}")]
    [InlineData("screenshot", "{\"region\":{\"x\":0,\"y\":0,\"w\":0,\"h\":5}}")]
    public void BadInputIsInvalidArgument(string method, string paramsJson) =>
        Assert.Equal("INVALID_ARGUMENT", Error(method, paramsJson));

    [Fact]
    public void KeyboardJobs()
    {
        Assert.Equal(5, Ok("type", "{\"text\":\"hello\"}")["length"]!.GetValue<int>());
        var press = Ok("pressKey", "{\"key\":\"PageDown\",\"modifiers\":[\"Ctrl\",\"shift\"]}");
        // Modifier names are lower-cased (Ctrl becomes ctrl) while the key name is kept as given.
        Assert.Equal("{\"key\":\"PageDown\",\"modifiers\":[\"ctrl\",\"shift\"]}", press.ToJsonString());
        Assert.Equal("F12", Ok("pressKey", "{\"key\":\"F12\"}")["key"]!.GetValue<string>());
    }

    [Fact]
    public void FindAndCloseWindows()
    {
        // All five requests go to one sidecar, so the close changes what the later finds see:
        // "CALC" matches "Calculator" ignoring case, and after the close "calc" finds nothing.
        var responses = Run(
            Request("find", "findWindow", "{\"title\":\"CALC\"}"),
            Request("close", "closeWindow", "{\"windowId\":\"65540\"}"),
            Request("again", "findWindow", "{\"title\":\"calc\"}"),
            Request("byPid", "findWindow", $"{{\"processId\":{WindowPid}}}"),
            Request("unknown", "closeWindow", "{\"windowId\":\"65540\"}"));

        var found = responses[0]["result"]!["windows"]!.AsArray().Single()!;
        Assert.Equal("Calculator", found["title"]!.GetValue<string>());
        Assert.Equal(4343, found["pid"]!.GetValue<int>());
        Assert.Equal(760, found["bounds"]!["x"]!.GetValue<int>());
        Assert.True(responses[1]["result"]!["closed"]!.GetValue<bool>());
        Assert.Equal("NOT_FOUND", responses[2]["error"]!["code"]!.GetValue<string>());
        // The window found by process id is the one Sidecar tied to this test process.
        Assert.Equal("65538", responses[3]["result"]!["windows"]![0]!["windowId"]!.GetValue<string>());
        Assert.Equal("NOT_FOUND", responses[4]["error"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public void LaunchThenKillARealProcess()
    {
        // sleep 30 runs as a real child process; GetProcessById throws if the pid does not exist.
        var pid = Ok("launchApp", "{\"path\":\"sleep\",\"args\":[\"30\"]}")["pid"]!.GetValue<int>();
        Assert.False(System.Diagnostics.Process.GetProcessById(pid).HasExited);

        // The second kill in the same run finds the process already gone and answers NOT_FOUND.
        var responses = Run(Request("kill", "killProcess", $"{{\"pid\":{pid}}}"), Request("again", "killProcess", $"{{\"pid\":{pid}}}"));

        Assert.True(responses[0]["result"]!["killed"]!.GetValue<bool>());
        Assert.Equal("NOT_FOUND", responses[1]["error"]!["code"]!.GetValue<string>());
        Assert.Equal("NOT_FOUND", Error("launchApp", "{\"path\":\"/no/such/program\"}"));
    }

    [Fact]
    public void ScreenshotIsAPngThatOcrReads()
    {
        var shot = Ok("screenshot", "{\"region\":{\"x\":100,\"y\":100,\"w\":600,\"h\":400}}");
        Assert.Equal(600, shot["width"]!.GetValue<int>());
        Assert.Equal(400, shot["height"]!.GetValue<int>());

        // The PNG from the screenshot is fed straight back to ocr, so this checks the two methods
        // against each other.
        var ocr = Ok("ocr", new JsonObject { ["imagePngBase64"] = shot["imagePngBase64"]!.GetValue<string>(), ["languages"] = new JsonArray("en-US") }.ToJsonString());

        Assert.Equal("winrt", ocr["engine"]!.GetValue<string>());
        Assert.Equal("en-US", ocr["languagesUsed"]![0]!.GetValue<string>());
        var password = ocr["words"]!.AsArray().Single(w => w!["text"]!.GetValue<string>() == "Password")!;
        // The word box is checked within a 20-pixel range rather than exactly, in the pixels of
        // the 600 by 400 capture.
        Assert.InRange(password["bbox"]!["x"]!.GetValue<int>(), 20, 40);
        Assert.InRange(password["bbox"]!["y"]!.GetValue<int>(), 100, 120);
        Assert.Equal(1280, Ok("screenshot")["width"]!.GetValue<int>());
    }

    /// <summary>
    /// A missing image, text that is not base64, and valid base64 that is not a PNG all give
    /// PROTOCOL_ERROR rather than INVALID_ARGUMENT.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("{\"imagePngBase64\":\"not base64!\"}")]
    [InlineData("{\"imagePngBase64\":\"aGVsbG8gd29ybGQ=\"}")]
    public void OcrRefusesWhatIsNoPng(string paramsJson) => Assert.Equal("PROTOCOL_ERROR", Error("ocr", paramsJson));
}
