using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Sends one file to the device over YModem with CRC16: block 0 with the file's name and size,
/// 1024-byte data blocks, EOT, then the empty block 0 that ends the batch. Progress goes to
/// ModelManager.ProgressData, named by the sender's name and counted in blocks.
/// </summary>
public class YModemSender
{
    private const byte SOH = 0x01;
    private const byte STX = 0x02;
    private const byte EOT = 0x04;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;
    private const byte CAN = 0x18;
    private const byte CRC = (byte)'C';
    // A block is sent again on each NAK or second of silence, up to this many times.
    private const int MaxRetries = 10;

    /// <summary>
    /// Set by the Stop button. The transfer checks it before each block and cancels the device.
    /// </summary>
    public static bool IsStop;

    private readonly SerialPortManager serialPortManager;
    private readonly string name;

    public YModemSender(SerialPortManager serialPortManager, string name)
    {
        this.serialPortManager = serialPortManager;
        this.name = name;
    }

    public bool Send(string path)
    {
        if (path == null || !File.Exists(path))
        {
            Debug.LogError("YModem: file not found: " + path);
            return false;
        }

        byte[] data = File.ReadAllBytes(path);
        byte[] header = Encoding.UTF8.GetBytes(Path.GetFileName(path) + "\0" + data.Length + "\0");
        int total = (data.Length + 1023) / 1024;

        if (!WaitForReceiver() || !SendPacket(MakeBlock(0, header, 0, header.Length, 128)) || !WaitForReceiver())
        {
            return false;
        }

        for (int block = 0; block < total; block++)
        {
            int offset = block * 1024;
            if (!SendPacket(MakeBlock(block + 1, data, offset, Math.Min(1024, data.Length - offset), 1024)))
            {
                return false;
            }

            int progress = block + 1;
            ModelManager.Instance.Enqueue(() => ModelManager.Instance.ProgressData.Set(new ProgressData { Progress = progress, TotalProgress = total, PatchData = name }));
        }

        // The receiver may NAK the first EOT to make sure of it.
        if (!SendPacket(new[] { EOT }) || !WaitForReceiver())
        {
            return false;
        }

        return SendPacket(MakeBlock(0, new byte[0], 0, 0, 128));
    }

    /// <summary>
    /// A 128-byte SOH or 1024-byte STX block with its number, the number's complement, the data
    /// padded out, and the CRC16, high byte first.
    /// </summary>
    private static byte[] MakeBlock(int number, byte[] data, int offset, int count, int size)
    {
        byte[] packet = new byte[size + 5];
        packet[0] = size == 1024 ? STX : SOH;
        packet[1] = (byte)number;
        packet[2] = (byte)~number;
        for (int i = 0; i < size; i++)
        {
            packet[3 + i] = i < count ? data[offset + i] : (byte)(size == 1024 ? 0x1A : 0);
        }
        ushort crc = CRC16.Compute(packet, 3, size);
        packet[size + 3] = (byte)(crc >> 8);
        packet[size + 4] = (byte)crc;
        return packet;
    }

    /// <summary>
    /// Sends a packet again on each NAK or silence until it is acknowledged. False on too many
    /// tries, CAN from the device, or IsStop.
    /// </summary>
    private bool SendPacket(byte[] packet)
    {
        return Exchange(packet, ACK);
    }

    /// <summary>
    /// Waits for the receiver's 'C'. False on too long a silence, CAN from the device, or IsStop.
    /// </summary>
    private bool WaitForReceiver()
    {
        return Exchange(new byte[0], CRC);
    }

    private bool Exchange(byte[] packet, byte expected)
    {
        for (int retry = 0; retry < MaxRetries; retry++)
        {
            if (IsStop)
            {
                Cancel();
                return false;
            }

            serialPortManager.Write(packet, 0, packet.Length);
            int answer = ReadAnswer(expected);
            if (answer == expected)
            {
                return true;
            }
            if (answer == CAN)
            {
                return false;
            }
        }

        Debug.LogError("YModem: no answer from the device, " + name);
        return false;
    }

    /// <summary>
    /// Reads past other bytes to the expected answer, a NAK or a CAN, or -1 after a second of
    /// silence.
    /// </summary>
    private int ReadAnswer(byte expected)
    {
        int answer;
        do
        {
            answer = serialPortManager.ReadByte();
        }
        while (answer != expected && answer != NAK && answer != CAN && answer != -1);

        if (answer == CAN)
        {
            Debug.LogError("YModem: cancelled by the device, " + name);
        }
        return answer;
    }

    private void Cancel()
    {
        serialPortManager.Write(new[] { CAN, CAN }, 0, 2);
    }
}
