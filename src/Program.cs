/*
 * Reads the device address and pin from config.xml, then hands control to StartOximeter, whose
 * loop has no exit.
 */
using Sharpimeter.Model;
using System;

namespace Sharpimeter
{
	public class Program
	{
		static void Main(string[] args)
		{
            // läs config från config.xml

            OnyxII Device;
            Config conf = new Config();


            Console.WriteLine("Start program");
            Device = new OnyxII(conf.GetMacAddress(), conf.GetPincode());
            Device.StartOximeter();

		}
	}
}
