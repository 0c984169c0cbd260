using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>
/// The jobs, each through the program as a person starts and uses it, with the stand-ins.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Shown while no device has been found yet, so the tests use it as the sign that discovery is
    /// polling the ports.
    /// </summary>
    private const string Connect = "InfoText: <b>Connect your device";

    [Fact]
    public void StartUpCheckDownloadsNewerPatchOnceThenReadsSavedInfo()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        // A fresh data path makes the first start download the server's 1.1.0 patch, and the
        // second start below reuses what it saved.
        string dataPath = Player.NewDataPath();
        using (Player player = new Player(infoUrl, dataPath))
        {
            player.WaitFor("CHECKING VERSION NUMBER");
            player.WaitFor(Connect);
            // Order sorts the names, so the check does not depend on the order in which the
            // directory lists its files.
            Assert.Equal(new[] { "course_1.1.0.db", "firmware_1.1.0.fw", "image_1.1.0.img" }, Directory.GetFiles(Path.Combine(dataPath, "patch")).Select(Path.GetFileName).Order());
            Assert.Contains("\"current_version\": \"1.1.0\"", File.ReadAllText(Path.Combine(dataPath, "fw_info.json")));
            Assert.Contains("\"current_version\": \"1.1.0\"", File.ReadAllText(Path.Combine(dataPath, "db_info.json")));
        }

        // The second start uses the same data path; the missing check screen shows it read the
        // saved info instead of downloading again.
        using (Player player = new Player(infoUrl, dataPath))
        {
            player.WaitFor(Connect);
            Assert.False(player.Showed("CHECKING VERSION NUMBER"));
        }
    }

    [Fact]
    public void ServerDownShowsNetworkNotFoundAndStillFindsDevice()
    {
        using Stub device = Stub.Plug("1.0.0", "1.0.0", "1.0.0");
        using Player player = new Player($"http://127.0.0.1:{Player.FreePort()}/info/");
        // Nothing listens on the free port, so the info request fails, yet the plugged device's
        // versions are still shown against the patch already on hand.
        player.WaitFor("Network not found / Please connect to the network and use it.");
        player.WaitFor("FirmwareVerText: Firmware Ver 1.0.0 / latest version (1.0.0)");
        player.WaitFor("Error : Check your network");
    }

    [Fact]
    public void FailedDownloadShowsNetworkNotFoundAndKeepsTheOldPatchFile()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        // Deleting one file from the server's folder in the temp directory, named for its port,
        // makes only that file's download fail.
        File.Delete(Path.Combine(Path.GetTempPath(), "update-server-" + new System.Uri(infoUrl).Port, "files/course_1.1.0.db"));
        string dataPath = Player.NewDataPath();
        using Player player = new Player(infoUrl, dataPath);
        player.WaitFor("Network not found / Please connect to the network and use it.");
        // The 1.0.0 course file must survive the failed 1.1.0 download.
        Assert.True(File.Exists(Path.Combine(dataPath, "patch/course_1.0.0.db")));
    }

    [Fact]
    public void FindsDevicePluggedInLaterAndShowsItsVersionsAgainstThePatch()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Player player = new Player(infoUrl);
        // The device is plugged only after the Connect line, so discovery has to find it on a
        // later poll.
        player.WaitFor(Connect);
        using Stub device = Stub.Plug("1.0.0", "1.1.0", "1.0.0");
        // Plug takes firmware, image and course versions in that order: ("1.0.0", "1.1.0",
        // "1.0.0") against a 1.1.0 patch gives red firmware and course lines and an IMG line at
        // the latest version.
        player.WaitFor("Firmware Ver <color=red>1.0.0</color> / Update required (<color=#00B050>1.1.0</color>)");
        player.WaitFor("IMG Ver 1.1.0 / latest version (1.1.0)");
        player.WaitFor("Course DB <color=red>1.0.0</color> / Update required (<color=#00B050>1.1.0</color>)");
        player.WaitFor("shown: UpdateButton");
        player.WaitFor("InfoText: Update required");
    }

    [Fact]
    public void UnplugResetsTheScreenAndDiscoveryWaitsForTheNextDevice()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Player player = new Player(infoUrl);
        // Leaving this using block disposes the device, which counts as unplugging it.
        using (Stub device = Stub.Plug("1.1.0", "1.1.0", "1.1.0"))
        {
            player.WaitFor("InfoText: Your device is on the latest version.");
        }
        // The dash is the reset firmware text shown once the device is gone.
        player.WaitFor("FirmwareVerText: Firmware Ver -");
        player.WaitFor(Connect);
        using Stub replugged = Stub.Plug("1.1.0", "1.1.0", "1.1.0");
        // Finding the replugged device shows that discovery started polling again after the
        // unplug.
        player.WaitFor("InfoText: Your device is on the latest version.");
    }

    [Fact]
    public void UpdateSendsOnlyTheOutdatedPartsInOrderThenFindsTheDeviceUpToDate()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Stub device = Stub.Plug("1.0.0", "1.1.0", "1.0.0");
        using Player player = new Player(infoUrl);
        player.WaitFor("shown: UpdateButton");
        // Main.cs clicks the update button only if UpdateButton is shown; otherwise it prints "No
        // shown button".
        player.Type("update");
        // Course DB and firmware are at 1.0.0 against 1.1.0, so they are sent; the image is
        // already at 1.1.0 and must not be.
        player.WaitFor("InfoText: Course DB Updating <color=#FFC000>(100%)");
        player.WaitFor("InfoText: Firmware Updating <color=#FFC000>(100%)");
        player.WaitFor("InfoText: <b>Update completed. You may now safely unplug your device</b>");
        // After the transfer the versions are shown again at 1.1.0, so the program read them from
        // the device a second time.
        player.WaitFor("Firmware Ver 1.1.0 / latest version (1.1.0)");
        player.WaitFor("Course DB 1.1.0 / latest version (1.1.0)");
        Assert.False(player.Showed("IMG Updating"));
    }

    [Fact]
    public void ReUpdateSendsAllThreeParts()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Stub device = Stub.Plug("1.1.0", "1.1.0", "1.1.0");
        using Player player = new Player(infoUrl);
        player.WaitFor("InfoText: Your device is on the latest version.");
        // An up-to-date device still allows a re-update, which must send all three parts.
        player.Type("reupdate");
        player.WaitFor("InfoText: Course DB Updating");
        player.WaitFor("InfoText: IMG Updating");
        player.WaitFor("InfoText: Firmware Updating");
        player.WaitFor("InfoText: <b>Update completed. You may now safely unplug your device</b>");
    }

    [Fact]
    public void StopEndsTheTransferWithAnErrorAndTheCentreFinishQuits()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Stub device = Stub.Plug("1.0.0", "1.0.0", "1.0.0");
        using Player player = new Player(infoUrl);
        player.WaitFor("shown: UpdateButton");
        player.Type("update");
        player.WaitFor("shown: StopButton");
        player.Type("stop");
        player.WaitFor("shown: FinishCenterButton");
        player.WaitFor("InfoText: Update Error / Try Again");
        Assert.False(player.Showed("Update completed"));
        // Main.cs maps "finish" to the first shown button of FinishButton and FinishCenterButton;
        // here it has to be the centre one.
        player.Type("finish");
        Assert.True(player.Exited(10));
        Assert.Contains("OnApplicationQuit", player.Log);
        // The Stop branch ran, not the Error branch: each logs its own line.
        Assert.Contains("DisUpdateButton1 false", player.Log);
    }

    [Fact]
    public void EscapeWhileDiscoveryWaitsQuitsAtOnce()
    {
        using Stub server = Stub.Serve(out string infoUrl);
        using Player player = new Player(infoUrl);
        player.WaitFor(Connect);
        player.Type("escape");
        // PlayerLoop prints this line after the frame loop ends and OnApplicationQuit has been
        // sent.
        player.WaitFor("Application quit");
        Assert.True(player.Exited(5));
        Assert.Contains("OnApplicationQuit", player.Log);
    }

    [Fact]
    public void WindowIsSizedAndTitledAndDragReachesThePlugin()
    {
        // Read from the built assembly's version and cut to three parts, as Application.version
        // does in the stub.
        string version = AssemblyName.GetAssemblyName(Player.ExampleDll).Version.ToString(3);
        using Player player = new Player($"http://127.0.0.1:{Player.FreePort()}/info/");
        // The Screen stub prints each SetResolution call in this form.
        player.WaitFor("Window: 764 x 538, windowed");
        Assert.Contains($"(Ver {version})", player.WaitFor("VersionText: "));
        // "drag" presses mouse button 0 and calls DragWindow.OnPointerDown; the expected line must
        // come through the native library that Main.cs loads beside the player.
        player.Type("drag");
        player.WaitFor("Window drag started");
    }
}
