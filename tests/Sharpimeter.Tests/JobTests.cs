/*
 * Tests the program and the OnyxII class against the OnyxStandIn process and check the rows that
 * land in the PostgreSQL reading table. FreePort picks a loopback port, StartOximeter serves the
 * example frames on it, and the stub Bluetooth library finds the device through BLUETOOTH_DEVICES.
 * LastId is read before a test acts, so Rows sees only the rows that test produced. The tests
 * change process-wide state, such as that variable, the pairings and the current directory, so
 * they depend on running one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Sharpimeter.Model;
using Xunit;

namespace Sharpimeter.Tests
{
    /// <summary>
    /// One class, so the tests run one at a time: they share the working directory, the paired
    /// devices and the database. The oximeter is stubs/OnyxStandIn with its example frames.
    /// </summary>
    public class JobTests
    {
        // The example frames as Mode8 decodes them: pulse, SpO2, weak-signal flag.
        private static readonly string[] ExampleReadings =
        {
            "72 98 False", "74 97 False", "75 96 False", "133 96 False", "70 98 False", "68 95 True"
        };

        [Fact]
        public void ProgramStoresTheReadingsOfSessionAfterSession()
        {
            Config conf = new Config();
            int port = FreePort();
            // Taken before either process starts, so rows left from earlier runs are never
            // counted.
            int lastId = LastId();
            using Process oximeter = StartOximeter(port);
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Sharpimeter.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.Environment["BLUETOOTH_DEVICES"] = conf.GetMacAddress() + "," + conf.GetPincode() + "," + port;
            using Process program = Process.Start(start);
            try
            {
                // Two sessions: the program reconnects 7 s after the first one ends.
                List<string> rows = new List<string>();
                // Polls every 500 ms, at most 120 times (60 s), and stops once 12 rows (2 × 6
                // readings) exist.
                for (int i = 0; i < 120 && rows.Count < 2 * ExampleReadings.Length; i++)
                {
                    Thread.Sleep(500);
                    // initcap turns the boolean's text 'true'/'false' into 'True'/'False',
                    // matching bool.ToString in ExampleReadings.
                    rows = Rows("patient_id || ' ' || pulse || ' ' || spo || ' ' || initcap(good_reading::text)", lastId);
                }
                // Take ignores any rows from a third session that started before the poll ended.
                Assert.Equal(ExampleReadings.Concat(ExampleReadings).Select(reading => conf.GetPatientID() + " " + reading),
                    rows.Take(2 * ExampleReadings.Length));
            }
            finally
            {
                // Kill(true) ends each whole process tree, and it sits in finally so neither
                // process outlives a failed assertion.
                program.Kill(true);
                oximeter.Kill(true);
            }
        }

        [Fact]
        public void ReadDecodesOneModeEightSessionUntilTheLinkCloses()
        {
            int port = FreePort();
            // Set for this process, since the stub library reads the variable on every lookup; it
            // stays set for later tests.
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", "00:1C:05:00:00:02,1111," + port);
            using Process oximeter = StartOximeter(port);
            try
            {
                OnyxII onyx = new OnyxII("00:1C:05:00:00:02", "1111");
                List<string> events = new List<string>();
                onyx.OnStartReading = () => events.Add("start");
                onyx.OnReading = reading => events.Add(reading.Pulse + " " + reading.SpO + " " + reading.GoodReading);
                onyx.OnEndReading = () => events.Add("end");

                Assert.True(onyx.Connect());
                onyx.SetMode(8);
                onyx.Read();
                Assert.True(onyx.Disconnect());

                Assert.Equal(new[] { "start" }.Concat(ExampleReadings).Append("end"), events);
            }
            finally
            {
                oximeter.Kill(true);
            }
        }

        [Fact]
        public void ReadingIsStoredAsARow()
        {
            int lastId = LastId();
            DateTime time = new DateTime(2026, 12, 13, 10, 30, 5);

            // The static hooks are driven directly, with no device, and the test expects exactly
            // one new row.
            OnyxII.startReading();
            OnyxII.newReading(new OnyxReading(time, 61, 97, true));
            OnyxII.endReading();

            string expected = new Config().GetPatientID() + " 61 97 " + time.ToString("yyyy-MM-dd HH:mm:ss") + " true";
            Assert.Equal(new List<string> { expected },
                Rows("patient_id || ' ' || pulse || ' ' || spo || ' ' || time || ' ' || good_reading", lastId));
        }

        [Fact]
        public void ConfigReadsTheEightValuesOrNullWithoutConfigXml()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string working = Directory.GetCurrentDirectory();
            try
            {
                // Config reads config.xml from the current directory. The fresh temp folder has
                // none, so all eight getters give null.
                Directory.SetCurrentDirectory(folder);
                Assert.All(Values(new Config()), Assert.Null);

                // One element a line, as in src/config.xml.
                File.WriteAllLines("config.xml", new[]
                {
                    "<Config>", "<MacAddress>a</MacAddress>", "<Pincode>b</Pincode>",
                    "<DatabaseAddress>c</DatabaseAddress>", "<DatabasePort>d</DatabasePort>",
                    "<DatabaseUser>e</DatabaseUser>", "<DatabaseName>f</DatabaseName>",
                    "<DatabasePassword>g</DatabasePassword>", "<PatientID>h</PatientID>", "</Config>"
                });
                // Values calls the getters in the same order as the elements are written, a to h.
                Assert.Equal(new[] { "a", "b", "c", "d", "e", "f", "g", "h" }, Values(new Config()));
            }
            finally
            {
                // The current directory is process-wide, so it is restored before the folder is
                // deleted.
                Directory.SetCurrentDirectory(working);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task PairingNeedsTheRightPinAndConnectWaitsForTheDevice()
        {
            int port = FreePort();
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", "00:1C:05:00:00:03,2222," + port);
            // Pairing fails with a PIN that differs from the device's 2222.
            Assert.False(new OnyxII("00:1C:05:00:00:03", "0000").Pair());

            OnyxII onyx = new OnyxII("00:1C:05:00:00:03", "2222");
            Assert.True(onyx.Pair());
            Assert.True(onyx.GetRemembered());
            Assert.True(onyx.IsPaired());

            // Nothing listens yet: Connect keeps retrying until the device does.
            Task<bool> connect = Task.Run(onyx.Connect);
            await Task.Delay(1500);
            // After 1.5 s with nothing listening, Connect must still be running, not returning
            // false.
            Assert.False(connect.IsCompleted);
            using Process oximeter = StartOximeter(port);
            try
            {
                Assert.True(await connect.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.True(onyx.IsPaired());
                onyx.Disconnect();
            }
            finally
            {
                oximeter.Kill(true);
            }

            // UnPair drops the pairing, so the device is no longer remembered.
            Assert.True(onyx.UnPair());
            Assert.False(onyx.GetRemembered());
        }

        [Fact]
        public void DateSurvivesTheTripThroughSixBytes()
        {
            // No device or pairing is needed: only the date conversion is used.
            OnyxII onyx = new OnyxII("00:1C:05:00:00:04", "0");
            DateTime date = new DateTime(2019, 3, 4, 5, 6, 7);

            byte[] bytes = onyx.ConvertDateToBytes(date);

            // The year is kept as two digits (2019 gives 19), then month, day, hour, minute and
            // second, one byte each.
            Assert.Equal(new byte[] { 19, 3, 4, 5, 6, 7 }, bytes);
            Assert.Equal(date, onyx.ConvertBytesToDate(bytes));
        }

        private static string[] Values(Config conf)
        {
            return new[]
            {
                conf.GetMacAddress(), conf.GetPincode(), conf.GetDatabaseAddress(), conf.GetDatabasePort(),
                conf.GetDatabaseUsername(), conf.GetDatabaseName(), conf.GetDatabasePassword(), conf.GetPatientID()
            };
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process StartOximeter(int port)
        {
            // OnyxStandIn.dll and example-frames.txt are expected in the test's output folder.
            return Process.Start(new ProcessStartInfo("dotnet", "OnyxStandIn.dll " + port + " example-frames.txt")
            {
                WorkingDirectory = AppContext.BaseDirectory
            });
        }

        private static NpgsqlConnection OpenDatabase()
        {
            Config conf = new Config();
            // Built from the same Config values the program uses, so both reach the same database.
            NpgsqlConnection db = new NpgsqlConnection(string.Format(
                "Host={0};Port={1};Username={2};Password={3};Database={4}",
                conf.GetDatabaseAddress(), conf.GetDatabasePort(), conf.GetDatabaseUsername(),
                conf.GetDatabasePassword(), conf.GetDatabaseName()));
            db.Open();
            return db;
        }

        private static int LastId()
        {
            using NpgsqlConnection db = OpenDatabase();
            using NpgsqlCommand cmd = new NpgsqlCommand("SELECT coalesce(max(id), 0) FROM reading", db);
            // coalesce gives 0 on an empty table. The cast expects id to be a 32-bit integer.
            return (int)cmd.ExecuteScalar();
        }

        /// <summary>
        /// One text a row of reading after lastId, oldest first.
        /// </summary>
        private static List<string> Rows(string text, int lastId)
        {
            using NpgsqlConnection db = OpenDatabase();
            using NpgsqlCommand cmd = new NpgsqlCommand("SELECT " + text + " FROM reading WHERE id > @id ORDER BY id", db);
            // lastId goes in as a parameter, but the selected text is spliced into the SQL as
            // given.
            cmd.Parameters.AddWithValue("id", lastId);
            List<string> rows = new List<string>();
            using NpgsqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // GetString needs each expression to yield text, which is why callers join the
                // columns with ||.
                rows.Add(reader.GetString(0));
            }
            return rows;
        }
    }
}
