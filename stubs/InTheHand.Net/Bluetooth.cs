// Stand-in for the 32feet.NET Bluetooth library (not served here): services and pairing. Paired devices
// are remembered for the life of the process.
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        private static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        /// <summary>
        /// Pairs when the device is in range and the PIN is its own.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            BluetoothDeviceInfo info = BluetoothDeviceInfo.Find(device);
            if (info == null || info.Pin != pin)
            {
                return false;
            }
            Paired.Add(device);
            return true;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            return Paired.Remove(device);
        }

        internal static bool IsPaired(BluetoothAddress device)
        {
            return Paired.Contains(device);
        }
    }
}
