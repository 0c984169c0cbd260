/*
 * Tests the device probe, the YModem sender, the CRC and version comparison against serial peers
 * on pseudo-terminals. For sender tests, Send links two ptys with socat, opens the host end in
 * SerialPortManager and the device end in a SerialPort, and runs the sender on a background task.
 * The test then plays the device step by step: ReadPacket takes one whole packet and Answer writes
 * the reply bytes. Dispose closes both ports, stops socat and deletes the test's temp folder.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The device probe and the YModem sender against peers on pseudo-terminals that misbehave.
/// </summary>
public class SerialTests : IDisposable
{
    /// <summary>
    /// YModem control bytes; C asks the sender for CRC mode.
    /// </summary>
    private const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18, C = (byte)'C';

    private readonly string dir = Directory.CreateTempSubdirectory("serial").FullName;
    private Stub pair;
    private SerialPort device;
    private readonly SerialPortManager host = new SerialPortManager();

    /// <summary>
    /// Each peer reads and ignores input: one never answers, one answers two non-JSON lines after 4
    /// bytes, and one answers two empty objects. The probe must list no port for any of them.
    /// </summary>
    [Theory]
    [InlineData("cat >/dev/null")]
    [InlineData("head -c 4 >/dev/null; printf 'hello\\nworld\\n'; cat >/dev/null")]
    [InlineData("head -c 4 >/dev/null; printf '{}\\n{}\\n'; cat >/dev/null")]
    public void ProbeSkipsAPortThatAnswersNothingOrGarbage(string answer)
    {
        using Stub port = new Stub("socat", "pty,link=/dev/ttyUSB0,raw,echo=0", "SYSTEM:" + answer);
        Player.WaitUntil(() => File.Exists("/dev/ttyUSB0"));
        using CancellationTokenSource cts = new CancellationTokenSource(3000);
        // The token cancels after 3 seconds, which limits how long the probe can wait.
        Assert.Empty(SerialPortManager.GetAvailablePorts(cts.Token));
    }

    [Fact]
    public async Task SenderResendsARejectedBlockAndEndsTheBatch()
    {
        string path = Path.Combine(dir, "image_1.2.0.img");
        // 1500 bytes fill one 1024-byte block and leave 476 for a second block, which is padded.
        File.WriteAllBytes(path, new byte[1500]);
        Task<bool> sent = Send(path);
        Answer(C);
        byte[] header = ReadPacket();
        // The header is block 0, so its complement byte is 0xFF.
        Assert.Equal(new byte[] { SOH, 0, 0xFF }, header[..3]);
        // Header data holds the file name, a NUL, the size in decimal and another NUL.
        Assert.StartsWith("image_1.2.0.img\01500\0", Encoding.ASCII.GetString(header, 3, 128));
        // ACK accepts the header and C asks for the data blocks.
        Answer(ACK, C);
        byte[] first = ReadPacket();
        Answer(NAK);
        // After a NAK the sender must send the same block again, byte for byte.
        Assert.Equal(first, ReadPacket());
        Answer(ACK);
        byte[] second = ReadPacket();
        // Block 2 with complement 0xFD, which is 255 minus 2.
        Assert.Equal(new byte[] { STX, 2, 0xFD }, second[..3]);
        // Index 3 plus 476 is the first byte after the file data, which must be the 0x1A padding.
        Assert.Equal(0x1A, second[3 + 1500 - 1024]);
        Answer(ACK);
        Assert.Equal(new[] { EOT }, ReadPacket());
        // Answering NAK to the first EOT must make the sender send EOT again before it closes the
        // file.
        Answer(NAK);
        Assert.Equal(new[] { EOT }, ReadPacket());
        Answer(ACK, C);
        // The closing header is block 0 whose first data byte, at index 3, is 0, meaning no file
        // name and the end of the batch.
        Assert.Equal(0, ReadPacket()[3]);
        Answer(ACK);
        Assert.True(await sent);
    }

    [Fact]
    public void SenderFailsOnAMissingFile()
    {
        Assert.False(new YModemSender(host, "IMG").Send(Path.Combine(dir, "none.img")));
        // A null path also fails instead of throwing.
        Assert.False(new YModemSender(host, "IMG").Send(null));
    }

    [Fact]
    public async Task SenderFailsWhenTheDeviceIsSilent()
    {
        // The device end never sends C, so the sender must give up and return false.
        Assert.False(await Send(Placeholder()));
    }

    [Fact]
    public async Task SenderGivesUpAfterTooManyNaks()
    {
        Task<bool> sent = Send(Placeholder());
        Answer(C);
        // The same packet is refused ten times in a row; the sender must then return false.
        for (int i = 0; i < 10; i++)
        {
            ReadPacket();
            Answer(NAK);
        }
        Assert.False(await sent);
    }

    [Fact]
    public async Task SenderStopsOnCanFromTheDevice()
    {
        Task<bool> sent = Send(Placeholder());
        Answer(C);
        ReadPacket();
        // Two CANs in a row abort the transfer.
        Answer(CAN, CAN);
        Assert.False(await sent);
    }

    [Fact]
    public async Task SenderCancelsTheDeviceWhenStopped()
    {
        // IsStop is static, so the finally block resets it and later tests are not stopped as
        // well.
        YModemSender.IsStop = true;
        try
        {
            Assert.False(await Send(Placeholder()));
            // When stopped, the sender must tell the device by writing two CAN bytes.
            Assert.Equal(new[] { CAN, CAN }, new[] { (byte)device.ReadByte(), (byte)device.ReadByte() });
        }
        finally
        {
            YModemSender.IsStop = false;
        }
    }

    [Fact]
    public void Crc16IsXModemAndVersionsCompareByPart()
    {
        // 0x31C3 is the standard CRC-16/XMODEM check value for the ASCII digits 1 to 9.
        Assert.Equal(0x31C3, CRC16.Compute(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        // Parts compare as numbers, so 10 beats 9 even though a string comparison would order them
        // the other way.
        Assert.True(VersionInfo.GetVersion("1.10.0") > VersionInfo.GetVersion("1.9.9"));
        Assert.True(VersionInfo.GetVersion("2.0.0") > VersionInfo.GetVersion("1.99.99"));
        Assert.Equal(VersionInfo.GetVersion("1.1.0"), VersionInfo.GetVersion("1.1.0"));
    }

    private string Placeholder()
    {
        string path = Path.Combine(dir, "firmware_1.2.0.fw");
        File.WriteAllText(path, "placeholder");
        return path;
    }

    /// <summary>
    /// Links two pseudo-terminals: the sender's port, and the device's end that the test plays.
    /// </summary>
    private Task<bool> Send(string path)
    {
        // Each pty gets a fixed link name inside this test's folder, so tests don't clash over
        // device paths.
        pair = new Stub("socat", $"pty,link={dir}/host,raw,echo=0", $"pty,link={dir}/device,raw,echo=0");
        Player.WaitUntil(() => File.Exists(dir + "/host") && File.Exists(dir + "/device"));
        host.Open(dir + "/host", 921600);
        // The 15-second read timeout makes a stalled sender throw on the test thread instead of
        // hanging it.
        device = new SerialPort(dir + "/device", 921600) { ReadTimeout = 15000 };
        device.Open();
        // The sender runs on another thread, so the test thread is free to act as the device.
        return Task.Run(() => new YModemSender(host, "IMG").Send(path));
    }

    private void Answer(params byte[] bytes)
    {
        device.Write(bytes, 0, bytes.Length);
    }

    private byte[] ReadPacket()
    {
        int start = device.ReadByte();
        // STX means 3 header bytes, 1024 data bytes and a 2-byte CRC, 1029 in all; SOH means 3
        // plus 128 plus 2, 133 in all; any other byte, such as EOT, stands alone.
        byte[] packet = new byte[start == STX ? 1029 : start == SOH ? 133 : 1];
        packet[0] = (byte)start;
        for (int read = 1; read < packet.Length;)
        {
            // Read can return fewer bytes than asked, so the loop continues until the packet is
            // full.
            read += device.Read(packet, read, packet.Length - read);
        }
        return packet;
    }

    public void Dispose()
    {
        host.Close();
        // These are null when the test never called Send.
        device?.Close();
        pair?.Dispose();
        Directory.Delete(dir, true);
    }
}
