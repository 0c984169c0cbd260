/*
 * Starts the example program with dotnet, passing the update info address and a data folder
 * through environment variables. It collects standard output lines into a screen list and standard
 * error into a log; both are filled on reader threads, so every access takes a lock. A test waits
 * for screen lines in the order they appear, because each match moves a shared cursor past it.
 * Stub starts external scripts, waits until their link or port exists, and stops them with kill.
 * Tests run one at a time because they share fixed paths such as /dev/ttyUSB0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program as the start command does, on its own persistent data folder and update
/// server address, and reads its screen line by line.
/// </summary>
sealed class Player : IDisposable
{
    /// <summary>
    /// Goes four folders up from the test build output, such as tests/bin/config/framework/, to the
    /// folder that holds tests and stubs.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Swapping the folder name finds the example project's build output under the same
    /// configuration and framework as the tests.
    /// </summary>
    public static readonly string ExampleDll = Path.Combine(AppContext.BaseDirectory.Replace("/tests/", "/example/"), "example.dll");

    private readonly Process process;
    private readonly List<string> screen = new List<string>();
    private readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Index of the first screen line that WaitFor has not yet matched.
    /// </summary>
    private int seen;

    public Player(string infoUrl, string dataPath = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", ExampleDll) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["UPDATE_INFO_URL"] = infoUrl;
        start.Environment["PERSISTENT_DATA_PATH"] = dataPath ?? NewDataPath();
        process = new Process { StartInfo = start };
        // Null data marks the end of the stream and is not stored; the lock is needed because this
        // runs on a reader thread while WaitFor reads the list.
        process.OutputDataReceived += (sender, e) => { lock (screen) { if (e.Data != null) screen.Add(e.Data); } };
        process.ErrorDataReceived += (sender, e) => { lock (log) { log.AppendLine(e.Data); } };
        process.Start();
        // Output events start only once reading begins, which must follow Start.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Log
    {
        get { lock (log) { return log.ToString(); } }
    }

    /// <summary>
    /// Waits for a screen line, after the last one waited for, that contains the text.
    /// </summary>
    public string WaitFor(string text, int seconds = 40)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (screen)
            {
                int index = screen.FindIndex(seen, line => line.Contains(text));
                if (index >= 0)
                {
                    seen = index + 1;
                    return screen[index];
                }
            }
            // The sleep happens outside the lock, so the output handler can add lines in the
            // meantime.
            Thread.Sleep(50);
        }
        lock (screen)
        {
            // The failure message lists only the lines after the cursor, which are the ones this
            // wait searched.
            throw new Xunit.Sdk.XunitException($"No screen line with \"{text}\" after:\n" + string.Join("\n", screen.GetRange(seen, screen.Count - seen)));
        }
    }

    public bool Showed(string text)
    {
        lock (screen)
        {
            // Unlike WaitFor, this searches every line, ignoring the cursor, and leaves it
            // unchanged.
            return screen.Exists(line => line.Contains(text));
        }
    }

    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
    }

    public bool Exited(int seconds)
    {
        return process.WaitForExit(seconds * 1000);
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        // Waiting after Kill makes sure the process is gone before the next test starts.
        process.WaitForExit();
    }

    public static string NewDataPath()
    {
        // Each call makes a new uniquely named folder, so a player started without a path begins
        // with empty data.
        return Directory.CreateTempSubdirectory("player").FullName;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free loopback port, which is read back and
        // released for the server to bind.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitUntil(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test once the condition has stayed false for 10 seconds.
            Assert.True(clock.Elapsed.TotalSeconds < 10, "a stand-in did not start");
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// A running stand-in script. Dispose stops it with SIGTERM, so that socat removes its links: for
/// the device, that is an unplug.
/// </summary>
sealed class Stub : IDisposable
{
    private readonly Process process;

    public Stub(string command, params string[] arguments)
    {
        process = Process.Start(new ProcessStartInfo(command, arguments));
    }

    public static Stub Plug(string firmware, string image, string courseDB)
    {
        Stub device = new Stub(Path.Combine(Player.Root, "stubs/device/plug"), firmware, image, courseDB);
        // The plug script creates the /dev/ttyUSB0 link, so its existence shows the device is
        // ready.
        Player.WaitUntil(() => File.Exists("/dev/ttyUSB0"));
        return device;
    }

    /// <summary>
    /// Starts the update server stand-in on a port of its own and gives its info address.
    /// </summary>
    public static Stub Serve(out string infoUrl)
    {
        int port = Player.FreePort();
        Stub server = new Stub(Path.Combine(Player.Root, "stubs/update-server/serve"), port.ToString());
        // Polls with TCP connects until the server accepts one; a refused connection throws
        // SocketException and the wait goes on.
        Player.WaitUntil(() =>
        {
            try
            {
                using TcpClient client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
        infoUrl = $"http://127.0.0.1:{port}/info/";
        return server;
    }

    public void Dispose()
    {
        // The kill command sends SIGTERM, which lets socat remove its links; Process.Kill would
        // send SIGKILL instead.
        Process.Start("kill", process.Id.ToString()).WaitForExit();
        process.WaitForExit();
    }
}
