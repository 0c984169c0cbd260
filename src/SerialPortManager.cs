using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Finds the device among the serial ports, and carries the bytes of a transfer over one port.
/// </summary>
public class SerialPortManager
{
    /// <summary>
    /// The port the device was found on, or "" while no device is selected.
    /// </summary>
    public static string defaultPortName = "";

    private SerialPort port;

    /// <summary>
    /// Polls the port list about once a second until a port answers the version query "###0", and
    /// returns the ports that answered. Returns an empty list once the token is cancelled.
    /// </summary>
    public static List<string> GetAvailablePorts(CancellationToken token)
    {
        List<string> ports = new List<string>();
        while (!token.IsCancellationRequested)
        {
            foreach (string portName in SerialPort.GetPortNames())
            {
                if (ReadDeviceVersion(portName))
                {
                    ports.Add(portName);
                }
            }

            if (ports.Count > 0)
            {
                return ports;
            }
            token.WaitHandle.WaitOne(1000);
        }

        return new List<string>();
    }

    /// <summary>
    /// The device answers "###0" with two lines: its fw_info (image and firmware), then its db_info.
    /// The versions go to ModelManager on the main thread, DeviceVersionInfoDB first, because the
    /// DeviceVersion listener reads both.
    /// </summary>
    private static bool ReadDeviceVersion(string portName)
    {
        SerialPortManager serialPortManager = new SerialPortManager();
        try
        {
            serialPortManager.Open(portName, 921600);
            var versionbuf = Encoding.UTF8.GetBytes("###0");
            serialPortManager.Write(versionbuf, 0, versionbuf.Length);
            Root deviceVersion = JsonUtility.FromJson<Root>(serialPortManager.port.ReadLine());
            VersionInfo deviceVersionInfoDB = JsonUtility.FromJson<VersionInfo>(serialPortManager.port.ReadLine());
            if (deviceVersion?.firmware?.current_version == null || deviceVersion.image?.current_version == null || deviceVersionInfoDB?.current_version == null)
            {
                Debug.Log("Not a device: " + portName);
                return false;
            }

            ModelManager.Instance.Enqueue(() =>
            {
                ModelManager.Instance.DeviceVersionInfoDB.Set(deviceVersionInfoDB);
                ModelManager.Instance.DeviceVersion.Set(deviceVersion);
            });
            return true;
        }
        catch (Exception e)
        {
            Debug.Log("Not a device: " + portName + " (" + e.Message + ")");
            return false;
        }
        finally
        {
            serialPortManager.Close();
        }
    }

    public void Open(string portName, int baudRate)
    {
        port = new SerialPort(portName, baudRate);
        port.ReadTimeout = 1000;
        port.WriteTimeout = 1000;
        port.Open();
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        port.Write(buffer, offset, count);
    }

    /// <summary>
    /// Returns the next byte, or -1 when none comes within the read timeout.
    /// </summary>
    public int ReadByte()
    {
        try
        {
            return port.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
    }

    public void Close()
    {
        port?.Close();
    }
}
