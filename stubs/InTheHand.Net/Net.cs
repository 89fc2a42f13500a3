// Stand-in for the 32feet.NET Bluetooth library (not served here): Bluetooth addresses and end points.
using System;
using System.Globalization;
using System.Linq;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong Value;

        private BluetoothAddress(ulong value)
        {
            Value = value;
        }

        /// <summary>
        /// Six hex pairs, with or without ':' between them.
        /// </summary>
        public static BluetoothAddress Parse(string address)
        {
            string hex = address.Replace(":", "");
            if (hex.Length != 12)
            {
                throw new FormatException("Not a Bluetooth address: " + address);
            }
            return new BluetoothAddress(ulong.Parse(hex, NumberStyles.AllowHexSpecifier));
        }

        public static bool operator ==(BluetoothAddress a, BluetoothAddress b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(BluetoothAddress a, BluetoothAddress b)
        {
            return !Equals(a, b);
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            string hex = Value.ToString("X12");
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            // The service Guid is ignored in this stub and the end point keeps no Service, unlike
            // 32feet.NET, whose end point records the service it names.
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}
