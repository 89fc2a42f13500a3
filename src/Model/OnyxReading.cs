/*
 * One oximeter sample, which Mode8 builds for each frame and newReading writes to the reading
 * table.
 */
using System;

namespace Sharpimeter.Model
{
	public class OnyxReading
	{
		public OnyxReading(DateTime Time, int Pulse, int SpO, bool GoodReading)
		{
			this.Time = Time;
			this.Pulse = Pulse;
			this.SpO = SpO;
			this.GoodReading = GoodReading;
		}

		public OnyxReading()
		{
		}

		public int Pulse { set; get; }
		public int SpO { set; get; }
		public DateTime Time { set; get; }
		/// <summary>
		/// Mode8 sets this from bit 5 of the frame's last byte.
		/// </summary>
		public bool GoodReading { set; get; }
	}
}
