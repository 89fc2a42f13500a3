using InTheHand.Net.Sockets;
using System;
using System.Linq;

namespace Sharpimeter.Model
{
    /// <summary>
    /// This is a Mode that the Onyx II uses to share readings.
    /// Read more here https://secure.nonin.com/sites/default/files/resources/7000609_9600_AFE_Bluetooth_DevSpec-OnyxII_REF.pdf
    /// </summary>
    public class Mode8 : IMode
    {
        private BluetoothClient Client;
        private System.IO.Stream PeerStream;
        public OnyxII Onyx;
        public Mode8(BluetoothClient cli, OnyxII onyx)
        {
            Client = cli;
            Onyx = onyx;
        }

        public void read()
        {

            PeerStream = Client.GetStream();

            if (InitRequest())
            {

                // Fired only after the device acknowledges the start request; OnEndReading below
                // runs in both cases.
                Onyx.OnStartReading();
                int noise = 0;
                byte[] tempData;
                while (true)
                {
                    // Each frame from the device is four bytes and may arrive in pieces, so the read
                    // waits for all four; a fresh buffer leaves zero the bytes that a closed link
                    // never sent. A link broken mid-session ends it as a closed one does.
                    tempData = new byte[4];
                    try
                    {
                        PeerStream.ReadAtLeast(tempData, 4, false);
                    }
                    catch (System.IO.IOException)
                    {
                        break;
                    }

                    // An all-zero frame ends the session and returns control to the caller, which
                    // disconnects.
                    if (emptyReading(tempData))
                    {
                        break;
                    }
                    // While the sensor alarm bit is set the frame is skipped and not stored; the
                    // counter resets on the next valid frame.
                    if (sensorAlarm(tempData))
                    {
                        noise += 1;
                        Console.WriteLine("No finger detected " + noise);
                    }
                    else
                    {
                        noise = 0;
                        if (ExtractLowBat(tempData))
                        {
                            Console.WriteLine("Low Battery");
                        }
                        Onyx.OnReading(new OnyxReading(DateTime.Now, ExtractPulse(tempData), ExtractO2(tempData), ExtractQuality(tempData)));
                    }

                }
            }
            Onyx.OnEndReading();
        }

        /// <summary>
        /// Function to start read on mode 8
        /// Onyx mode = 8
        /// Host mode = 2
        /// Host interval = 2
        /// Format = 8
        /// </summary>
        /// <returns></returns>
        private bool InitRequest()
        {
            // Request bytes per the summary above: mode 2, interval 2, format 8, framed by 0x02
            // and 0x03.
            byte[] request = new byte[] { 0x02, 0x70, 0x02, 0x02, 0x08, 0x03 };
            PeerStream.Write(request, 0, request.Length);

            byte[] response = new byte[1];
            PeerStream.Read(response, 0, 1);
            // Only a single 0x06 acknowledgement byte counts as success.
            return (response[0] == 0x06);
        }
        /// <summary>
        /// Two timeout will terminate the connection
        /// The data is false if the first 4 bytes is empty 0x00
        /// </summary>

        private bool emptyReading(byte[] reading)
        {
            if (reading[0] == 0x00 && reading[1] == 0x00 && reading[2] == 0x00 && reading[3] == 0x00)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Shifts the byte to the left 
        /// Example 0001 0000 \ 1 = 1000 0000  (0(false) || 1(true)) should be equal to 0 or 1 
        /// </summary>
        /// <returns>True if the bit is true, false if it is false</returns>
        private bool isBitSet(byte data, int position)
        {
            // True when the bit at position is 1; position 0 is the least significant bit.
            return (data & (1 << position)) > 0;

        }

        public void endRead()
        {


        }



        /// <summary>
        /// // Extracts pulse from a 4 byte reading
        /// 8:11 are pulse7:0
        /// 1:2 are pulse 9:8
        /// </summary>
        /// <param name="data">4 byte reading from Onyx II</param>
        /// <returns>Pulse as int</returns>
        private int ExtractPulse(byte[] data)
        {
            //Pulse
            int pulse = data[1];
            if (isBitSet(data[0], 1))
                pulse += 128;
            if (isBitSet(data[0], 2))
                pulse += 256;
            return pulse;
        }
        /// <summary>
        /// Gets the SPO2 value each 8:e bit
        /// </summary>
        /// <returns>SPO2 value</returns>
        private int ExtractO2(byte[] data)
        {
            return data[2];
        }
        /// <summary>
        ///Bit 0 represents the sensor?s battery condition. A value of 1 indicates that the battery is low.
        ///The OOK II Host application will display battery status over the 7th segment
        ///annunciator with ?b.? The word ?LOBATT? and the battery symbol will be visible
        ///on the Nonin 9600?s LCD display.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool ExtractLowBat(byte[] data)
        {
            return isBitSet(data[3], 0);

        }
        /// <summary>
        /// Bit 3 will be set if a Sensor Alarm event occurred
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool sensorAlarm(byte[] data)
        {
            return isBitSet(data[3], 3);
        }
        /// <summary>
        /// Bit 5 will be a 1 to indicate that the sensor is in
        /// pleth mode, but not ?locked? on a strong pleth signal. A value of 1 for this
        /// bit will also force DS bit 6 (?Down sampling?) to value 0.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>True if a bad reading, quality</returns>
        private bool ExtractQuality(byte[] data)
        {
            // The value is true when the signal is weak, yet it is passed into OnyxReading as
            // GoodReading.
            return isBitSet(data[3], 5);


        }

    }

}
