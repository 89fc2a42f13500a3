using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Npgsql;
using System;
using System.Linq;

namespace Sharpimeter.Model
{
    /// <summary>
    /// To fetch data from the Nonin Medicals OnyxII you need to
    /// 1) Connect, this will return a BluetoothDevice and then do Read().
    /// The Read function will fetch data from the device, it just prints the data out to the console.
    /// </summary>
    public class OnyxII
    {
        // Variables
        private IMode Mode;
        private BluetoothClient Client;
        private BluetoothAddress MacAdress;
        private string PinCode;

        // Events
        public delegate void StartReadingHandler();
        public StartReadingHandler OnStartReading { get; set; }

        public delegate void NewReadingHandler(OnyxReading reading);
        public NewReadingHandler OnReading { get; set; }


        public delegate void EndReadingSession();
        public EndReadingSession OnEndReading { get; set; }


        // Public fuctions
        public OnyxII(string macAdress, string pinCode)
        {
            Client = new BluetoothClient();
            MacAdress = BluetoothAddress.Parse(macAdress);
            PinCode = pinCode;
        }
        /// <summary>
        /// Pairs first, then retries the serial-port connection every 500 ms until the device is
        /// powered on and accepts.
        /// </summary>
        public bool Connect()
        {
            //Check if the client is paired 
            //Else pair
            if (!Pair())
                return false;

            //If already connected return true
            if (Client.Connected) { 
                return true;
            }

            //Tries to connect to the device until it accepts the connection.
            Client = new BluetoothClient();
            Console.WriteLine("Waiting for device " + MacAdress);
            while (!Client.Connected)
            {
                //Wait until the device allows a connection,
                //it won4t accept a connection unless it4s powered on.
                try
                {
                    Client.Connect(new BluetoothEndPoint(MacAdress, BluetoothService.SerialPort));
                    if (Client.Connected) {
                        return true;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    
                }
                Console.Write(".");
                System.Threading.Thread.Sleep(500);
            }



            return false;
        }

        /// <summary>
        /// Loops over discovery with no limit and returns only after the configured address is
        /// found and paired.
        /// </summary>
        public bool DiscoverAndPair()
        {
            //Search for nearby bluetooth devices

            BluetoothDeviceInfo[] devices;
            //Run until the device has found
            while (true)
            {
                devices = Client.DiscoverDevices();
                foreach (BluetoothDeviceInfo dev in devices)
                {

                    if (dev.DeviceAddress == MacAdress)
                    {

                        Console.WriteLine("Found " + dev.DeviceAddress);

                        if (Pair())
                        {
                            Console.WriteLine("Device is paired!");
                            return true;
                        }
                        else
                        {
                            Console.WriteLine("Could not pair the device!");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Skips the PIN request when the system already remembers the device.
        /// </summary>
        public bool Pair()
        {
            //Check if already remembered/paired
            if (GetRemembered())
            {
                Console.WriteLine("Old device");
                return true;
            }
            else if (BluetoothSecurity.PairRequest(MacAdress, PinCode))
            {
                Console.WriteLine("New device");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the devices status on remembered;
        /// </summary>
        /// <returns>True if the device is remembered</returns>
        public bool GetRemembered()
        {
            return new BluetoothDeviceInfo(MacAdress).Remembered;
        }
        public bool Disconnect()
        {
            Client.Close();
            return (!Client.Connected);
        }


        /// <summary>
        /// Removes the mac-adress from phones/computers memory of 
        /// paired bluetooth devices
        /// </summary>
        /// <returns>True if no longer remembered</returns>
        public bool UnPair()
        {
            BluetoothSecurity.RemoveDevice(MacAdress);
            return !new BluetoothDeviceInfo(MacAdress).Remembered;
        }

        public DateTime SetTime()
        {
            return new DateTime();
        }

        public bool IsPaired(){
            return GetRemembered();
        }

        /// <summary>
        /// SetMode must have run first; otherwise Mode is null.
        /// </summary>
        public void Read()
        {
            Mode.read();
        }
        public bool EndRead()
        {
            return false;
        }
        /// <summary>
        /// Changes the mode on the device
        /// Currently only mode 8 is working, a PULSE OXIMETER TEST MODE
        /// </summary>
        /// <param name="mode"></param>
        public void SetMode(int mode)
        {
            // Any value other than 8 leaves the previous mode unchanged.
            switch (mode)
            {
                case 8:
                    Mode = new Mode8(Client, this);
                    break;
            }
        }



        /// <summary>
        /// Converts six bytes (year since 2000, month, day, hour, minute, second) to a date
        /// </summary>
        /// <param name="bytestream">Bytestream of length 6</param>
        /// <returns>DateTime from the bytes</returns>
        public DateTime ConvertBytesToDate(byte[] bytestream)
        {
            // Byte 0 is years after 2000, so 0x13 gives 2019; invalid month or day values throw.
            return new DateTime(
                2000 + bytestream[0],
                bytestream[1],
                bytestream[2],
                bytestream[3],
                bytestream[4],
                bytestream[5]);
        }
        /// <summary>
        /// Converts a date to six bytes (year since 2000, month, day, hour, minute, second)
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public byte[] ConvertDateToBytes(DateTime date)
        {
            byte[] bytestream = new byte[6];
            // Convert.ToByte throws for years before 2000 or after 2255.
            bytestream[0] = Convert.ToByte(date.Year - 2000);
            bytestream[1] = Convert.ToByte(date.Month);
            bytestream[2] = Convert.ToByte(date.Day);
            bytestream[3] = Convert.ToByte(date.Hour);
            bytestream[4] = Convert.ToByte(date.Minute);
            bytestream[5] = Convert.ToByte(date.Second);
            return bytestream;
        }

        //Start Oximeter
        public void StartOximeter()
        {
            Console.WriteLine("Searching for device with mac-adress: " + MacAdress);
            DiscoverAndPair();
            // After each session ends the loop waits 7 seconds and reconnects, indefinitely.
            while (true)
            {
                if (Connect())
                {
                    Console.WriteLine("Connected");
                    SetMode(8);
                    // Handlers are static and share one database connection across sessions.
                    OnStartReading = new StartReadingHandler(OnyxII.startReading);
                    OnReading = new NewReadingHandler(OnyxII.newReading);
                    OnEndReading = new EndReadingSession(OnyxII.endReading);
                    Read();
                    Disconnect();
                }
                else Console.WriteLine("Not connected");
                System.Threading.Thread.Sleep(7000);
            }
        }
        public static void startReading()
        {
            Console.WriteLine("Öppnar databasen");
            DatabaseConnection.Instance.Open();
        }
        public static void endReading()
        {
            Console.WriteLine("Stänger databasen");
            DatabaseConnection.Instance.Close();
        }

        public static void newReading(OnyxReading reading)
        {
            try
            {
                // Config is reread from disk for every reading to get the patient ID.
                Config conf = new Config();
                //Create command
                NpgsqlCommand cmd = new NpgsqlCommand();

                //Assign connection
                cmd.Connection = DatabaseConnection.Instance;

                //Save to database
                string sql = "INSERT INTO reading VALUES (default, {0}, {1}, {2}, '{3}', {4})";
                String time = reading.Time.ToString("yyyy-MM-dd HH:mm:ss");
                cmd.CommandText = string.Format(sql, conf.GetPatientID(), "" + reading.Pulse, "" + reading.SpO, time, "" + reading.GoodReading);
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException e)
            {
                Console.WriteLine("Error: {0}", e.ToString());
            }

            Console.WriteLine("Time {0}, Pulse {1}, SpO {2}, Kvalitet {3}", reading.Time.ToString("yyyy-MM-dd H:mm:ss"), reading.Pulse, reading.SpO, reading.GoodReading);
        }

    }


}
