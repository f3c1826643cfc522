/*
 * Drives one running display manager, shared by every test in LensDisplayManagerTests through the
 * DisplayManagerProcess fixture. Tests send JSON commands through its Server and read replies and
 * pushed events. The program keeps its state from test to test, so tests that change settings or
 * trigger events first take Server.ReceivedCount and search only the messages from there on. The
 * rejection test reads its baseline rather than assuming one. The Ctrl+C test starts a process of
 * its own, because interrupting ends the program.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace LensDisplayManager.Tests;

/// <summary>
/// xUnit builds the fixture once for this class and disposes it after the last test.
/// </summary>
public class LensDisplayManagerTests(DisplayManagerProcess dm) : IClassFixture<DisplayManagerProcess>
{
    private static readonly TimeSpan Timeout = DisplayManagerProcess.Timeout;

    private static JsonObject NameValue(string name, JsonNode? value = null) => new() { ["Name"] = name, ["Value"] = value };

    /// <summary>
    /// A GET on /settings with only a name; the value comes back under Reply.Value.
    /// </summary>
    private JsonNode? GetValue(string name) => dm.DeviceRequest("GET", "/settings", NameValue(name))["Reply"]!["Value"];

    /// <summary>
    /// from is the index of the first received message to search, and match narrows the command
    /// further. A miss within Timeout throws with the program's output.
    /// </summary>
    private JsonObject WaitForEvent(string command, int from, Func<JsonObject, bool>? match = null) =>
        dm.Server.WaitFor(m => (string?)m["Command"] == command && (match == null || match(m)), Timeout, from)
            ?? throw new TimeoutException($"No {command}\n{dm.Output}");

    [Fact]
    public void Init_IsAnsweredReady_AndTheMonitorArrivesAsAttach()
    {
        Assert.True((bool)dm.Ready["Successful"]!);
        Assert.Equal("CNC4151SIM", dm.DeviceId);
        Assert.Equal("on-line", (string?)dm.Attach["Device"]!["DeviceState"]);
    }

    [Fact]
    public void GetDeviceList_ListsTheMonitor()
    {
        var reply = dm.Server.Request(new JsonObject { ["Command"] = "GETDEVICELIST" }, Timeout);

        var device = Assert.Single(reply["Devices"]!.AsArray());
        Assert.Equal("CNC4151SIM", (string?)device!["SerialNumber"]);
        Assert.Equal("0x03F0", (string?)device["VendorId"]);
        Assert.Equal("1.0.4", (string?)device["FirmwareVersion"]);
    }

    [Fact]
    public void List_ReturnsTheMonitorSettings()
    {
        var settings = dm.DeviceRequest("LIST")["Reply"]!["DeviceSettings"]!.AsArray();

        var inputSource = settings.Single(s => (string?)s!["Name"] == "Display Input Source")!;
        Assert.Equal(["DisplayPort 1", "HDMI 1", "USB-C Video 1"], inputSource["DeviceMeta"]!["PossibleValues"]!.AsArray().Select(v => (string?)v));
        Assert.Contains(settings, s => (string?)s!["Name"] == "Display Brightness" && (int?)s["DeviceMeta"]!["RangeMax"] == 100);
    }

    [Fact]
    public void List_IncludesTheBuiltInCameraSettings()
    {
        var settings = dm.DeviceRequest("LIST")["Reply"]!["DeviceSettings"]!.AsArray();

        Assert.Contains(settings, s => (string?)s!["Name"] == "Display Cameras List" && (string?)s["Value"] == "HP 5MP Camera (03f0:0a4e)");
        Assert.Contains(settings, s => (string?)s!["Name"] == "Display Camera Zoom" && (int?)s["Value"] == 100);
    }

    [Fact]
    public void SetBrightness_IsShownByALaterGet()
    {
        // Result 0 is the success answer, as the firmware requests below also expect.
        Assert.Equal(0, (int?)dm.DeviceRequest("SET", parameters: NameValue("Display Brightness", 30))["Result"]);

        Assert.Equal(30, (int?)GetValue("Display Brightness"));
    }

    [Fact]
    public void SetInputSource_IsShownByALaterGet()
    {
        Assert.Equal(0, (int?)dm.DeviceRequest("SET", parameters: NameValue("Display Input Source", "HDMI 1"))["Result"]);

        Assert.Equal("HDMI 1", (string?)GetValue("Display Input Source"));
    }

    [Fact]
    public void SetOfAValueTheFeatureRejects_AnswersWithTheFailureResult()
    {
        // Read first, since another test may already have changed the brightness.
        var before = (int?)GetValue("Display Brightness");

        // 150 is above the RangeMax of 100 that LIST reports for Display Brightness.
        var reply = dm.DeviceRequest("SET", parameters: NameValue("Display Brightness", 150));

        Assert.Equal(2, (int?)reply["Result"]);
        Assert.Equal("Operation failed!", (string?)reply["ErrorDesc"]);
        Assert.Equal(before, (int?)GetValue("Display Brightness"));
    }

    [Fact]
    public void GetOfAnUnknownResource_IsAnsweredNotYetSupported()
    {
        // The setting name is valid; only the resource is unknown.
        var reply = dm.DeviceRequest("GET", "/languages", NameValue("Display Brightness"));

        Assert.Equal(1, (int?)reply["Result"]);
        Assert.Equal("Not Yet Supported!", (string?)reply["ErrorDesc"]);
    }

    [Fact]
    public void DeviceChangeTrigger_ReEnumeratesTheMonitor()
    {
        // Taken before the trigger, so events from earlier tests are not matched.
        var from = dm.Server.ReceivedCount;

        // The trigger file sits beside the state file as <StatePath>.devicechange, and its text
        // names the change.
        File.WriteAllText(dm.StatePath + ".devicechange", "Monitor");

        // The monitor is first reported gone under its DeviceId, then attached again.
        WaitForEvent("DEATTACH", from, m => (string?)m["DeviceId"] == dm.DeviceId);
        WaitForEvent("ATTACH", from);
    }

    [Fact]
    public void MonitorReconnectedWhileItsDisconnectIsPending_IsEnumeratedOnce()
    {
        var from = dm.Server.ReceivedCount;
        var trigger = dm.StatePath + ".devicechange";

        File.WriteAllText(trigger, "Monitor Disconnected");
        // Waits until the first trigger has been taken up and its file is gone before the second
        // one is written.
        while (File.Exists(trigger))
        {
            Thread.Sleep(100);
        }
        File.WriteAllText(trigger, "Monitor");

        WaitForEvent("ATTACH", from);
        // Expects no further ATTACH within three seconds. WaitFor returns null when nothing
        // matches in time.
        Assert.Null(dm.Server.WaitFor(m => (string?)m["Command"] == "ATTACH", TimeSpan.FromSeconds(3), from));
    }

    [Fact]
    public void ValueChangedOnTheMonitorMenu_ComesAsNotification_OnceOsdSyncRuns()
    {
        var from = dm.Server.ReceivedCount;
        File.WriteAllText(dm.StatePath + ".devicechange", "Monitor");    // OSD sync is enabled after a monitor change
        WaitForEvent("ATTACH", from);

        var state = JsonNode.Parse(File.ReadAllText(dm.StatePath))!;    // the simulated monitor has saved its state by now
        state["Values"]!["Contrast"] = 77;
        // Written to a temporary file and then moved over the state file, so a reader never sees
        // half-written JSON.
        File.WriteAllText(dm.StatePath + ".tmp", state.ToJsonString());
        File.Move(dm.StatePath + ".tmp", dm.StatePath, true);

        // The monitor's Contrast value is reported under the setting name Display Contrast.
        var notification = WaitForEvent("NOTIFICATION", from, m => (string?)m["Message"]!["Setting"]!["Name"] == "Display Contrast");
        Assert.Equal(77, (int?)notification["Message"]!["Setting"]!["Value"]);
        Assert.Equal("setting change", (string?)notification["Message"]!["Type"]);
    }

    [Fact]
    public void FirmwareCheck_ReportsAnUpdate_AndExecutingItSendsStartedAndCompleted()
    {
        var from = dm.Server.ReceivedCount;
        var check = dm.DeviceRequest("GET", "/firmware", new JsonObject { ["Name"] = "check_update" });
        Assert.Equal(0, (int?)check["Result"]);
        Assert.Equal("latest", (string?)check["Reply"]!["version"]);

        // The request itself is answered at once, and progress follows as FIRMWARE_UPDATE events.
        Assert.Equal(0, (int?)dm.DeviceRequest("GET", "/firmware", new JsonObject { ["Name"] = "execute_update" })["Result"]);

        WaitForEvent("FIRMWARE_UPDATE", from, m => (string?)m["Message"]!["State"] == "firmware_update_started");
        var completed = WaitForEvent("FIRMWARE_UPDATE", from, m => (string?)m["Message"]!["State"] == "firmware_update_completed");
        Assert.True((bool)completed["Message"]!["FirmwareUpdateInfo"]!["Success"]!);
        // After the update the monitor attaches again with the new firmware version.
        Assert.Equal("1.0.6", (string?)WaitForEvent("ATTACH", from)["Device"]!["FirmwareVersion"]);
    }
}

public class LensDisplayManagerShutdownTests
{
    [Fact]
    public void CtrlC_StopsTheProgram()
    {
        using var dm = new DisplayManagerProcess();

        // The output is the failure message, so a hang shows what the program printed.
        Assert.True(dm.Interrupt(TimeSpan.FromSeconds(20)), dm.Output);
        Assert.True(dm.ExitCode == 0, dm.Output);
        Assert.Contains("Lens Display Manager stopped.", dm.Output);
    }
}
