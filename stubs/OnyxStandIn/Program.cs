// Stand-in for the Onyx II pulse oximeter, a device that is not rebuilt here. Usage: OnyxStandIn PORT FRAMES.
// It listens on 127.0.0.1:PORT as the device's serial port; for each connection it reads the 6-byte
// request, answers the mode-8 request with 06 and sends the frames of the text file FRAMES (one write a
// line in hex: a 4-byte frame or a piece of one, '#' starts a comment), then closes the link. Any other
// request gets 15.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OnyxStandIn
{
    public class Program
    {
        private static readonly byte[] Mode8Request = { 0x02, 0x70, 0x02, 0x02, 0x08, 0x03 };

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            byte[][] frames = File.ReadAllLines(args[1])
                .Select(line => line.Split('#')[0].Trim())
                .Where(line => line.Length > 0)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(hex => Convert.ToByte(hex, 16)).ToArray())
                .ToArray();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Oximeter listening on port " + port);
            while (true)
            {
                using (TcpClient host = listener.AcceptTcpClient())
                {
                    NetworkStream stream = host.GetStream();
                    byte[] request = new byte[6];
                    stream.ReadAtLeast(request, request.Length, false);
                    if (!request.SequenceEqual(Mode8Request))
                    {
                        Console.WriteLine("Unknown request " + Convert.ToHexString(request) + ", answering 15");
                        stream.WriteByte(0x15);
                        continue;
                    }
                    Console.WriteLine("Mode 8 requested, sending " + frames.Length + " lines of frames");
                    stream.WriteByte(0x06);
                    foreach (byte[] frame in frames)
                    {
                        stream.Write(frame, 0, frame.Length);
                        Thread.Sleep(100);
                    }
                    Console.WriteLine("Session over, closing the link");
                }
            }
        }
    }
}
