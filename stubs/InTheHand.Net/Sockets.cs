// Stand-in for the 32feet.NET Bluetooth library (not served here): discovery and the serial-port link.
// The devices in range are named by BLUETOOTH_DEVICES, entries ADDRESS,PIN,PORT separated by ';'; a
// device's serial port is that TCP port on 127.0.0.1.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal string Pin;
        internal int Port;

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public bool Remembered
        {
            get { return BluetoothSecurity.IsPaired(DeviceAddress); }
        }

        internal static BluetoothDeviceInfo[] InRange()
        {
            string devices = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") ?? "";
            return devices.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(','))
                .Select(parts => new BluetoothDeviceInfo(BluetoothAddress.Parse(parts[0].Trim()))
                {
                    Pin = parts[1].Trim(),
                    Port = int.Parse(parts[2])
                })
                .ToArray();
        }

        internal static BluetoothDeviceInfo Find(BluetoothAddress address)
        {
            return InRange().FirstOrDefault(device => device.DeviceAddress == address);
        }
    }

    public class BluetoothClient
    {
        private TcpClient Link;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return BluetoothDeviceInfo.InRange();
        }

        /// <summary>
        /// Throws SocketException when the device is out of range or nothing listens on its port.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            BluetoothDeviceInfo device = BluetoothDeviceInfo.Find(remoteEP.Address);
            if (device == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            Close();
            Link = new TcpClient();
            Link.Connect(IPAddress.Loopback, device.Port);
        }

        public bool Connected
        {
            get { return Link != null && Link.Connected; }
        }

        public NetworkStream GetStream()
        {
            return Link.GetStream();
        }

        public void Close()
        {
            if (Link != null)
            {
                Link.Close();
            }
            Link = null;
        }
    }
}
