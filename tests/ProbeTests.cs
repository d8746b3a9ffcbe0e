/*
 * Drives each probe driver through IProbe against the classes under stubs and the serial device
 * programs. The library classes read their light from the process-wide PROBE_LIGHT variable, which
 * Light sets. The serial devices run as separate processes through Device, with their readings in
 * their own environment. Connect and AssertRead give each test the same connection loop and the
 * same reading check. Tests that set WIN32_SERIALPORT or CA200_PROBE_TYPENO put them back to null
 * at their end so the default values return. Each test sets PROBE_LIGHT itself because the whole
 * process shares it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SysaRia;
using SysaRia.Properties;
using Xunit;

namespace SysaRia.Tests
{
    /// <summary>
    /// Each probe against its stand-in from stubs/, with two readings in front of it: x 0.25, y 0.5,
    /// Y 100, then x 0.2, y 0.4, Y 80, whose average is x4 2250, y4 4500, Y 90.
    /// </summary>
    public class ProbeTests
    {
        /// <summary>
        /// Each probe averages two readings here: x (0.25+0.2)/2 = 0.225 gives x4 2250, y 0.45
        /// gives 4500, and Y (100+80)/2 = 90.
        /// </summary>
        private const string TWO_READINGS = "0.25,0.5,100;0.2,0.4,80";

        private static void Light(string readings)
        {
            Environment.SetEnvironmentVariable("PROBE_LIGHT", readings);
        }

        private static void AssertRead(IProbe probe, int x4, int y4, float Y)
        {
            CIExyY xyY = new CIExyY();
            Assert.Equal(ProbeStatus.OK, probe.read(ref xyY));
            Assert.Equal(x4, xyY.x4);
            Assert.Equal(y4, xyY.y4);
            // Y is compared to three decimals because averaging floats can leave a small rounding
            // error.
            Assert.Equal(Y, xyY.Y, 3);
        }

        /// <summary>
        /// Up to three tries, as in the example program, since several probes report the connection
        /// only on a later call.
        /// </summary>
        private static bool Connect(IProbe probe)
        {
            for (int i = 0; i < 3; i++)
            {
                if (probe.isConnected())
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void EyeOne_AveragesTheReadingsWithTheOffsetsAdded()
        {
            Light(TWO_READINGS);
            EyeOne probe = new EyeOne(2);
            probe.setOffset(1, 2, 3);
            Assert.True(Connect(probe));
            Assert.True(probe.init());
            // The offsets x3 1, y3 2 and Y 3 are added to the average: x4 2250 + 10 = 2260, y4
            // 4500 + 20 = 4520, Y 90 + 3 = 93.
            AssertRead(probe, 2260, 4520, 93f);
        }

        [Fact]
        public void EyeOne_EndsTheReadWithIllegalDataWhenATriggerFails()
        {
            // With PROBE_LIGHT unset no probe is attached, so the read fails and the driver
            // reports its own init error text.
            Light(null);
            EyeOne probe = new EyeOne(2);
            CIExyY xyY = new CIExyY();
            Assert.False(probe.isConnected());
            Assert.Equal(ProbeStatus.ILLEGAL_DATA, probe.read(ref xyY));
            Assert.Equal(Resources.INITERROR_MESSAGE_EYEONE, probe.getMessageString(Resources.GET_MESSAGE_INITERROR));
        }

        [Fact]
        public void JETI_specbos1211_AveragesTheReadings()
        {
            Light(TWO_READINGS);
            JETI_specbos1211 probe = new JETI_specbos1211("COM1", 2);
            Assert.True(Connect(probe));
            AssertRead(probe, 2250, 4500, 90f);
            probe.Close();
        }

        [Fact]
        public void JETI_specbos1211_EndsTheReadWhenTheLuminanceFails()
        {
            Light(TWO_READINGS);
            JETI_specbos1211 probe = new JETI_specbos1211("COM1", 2);
            Assert.True(Connect(probe));
            // Once connected, a negative luminance reading makes read give ILLEGAL_DATA.
            Light("0.25,0.5,-1");
            CIExyY xyY = new CIExyY();
            Assert.Equal(ProbeStatus.ILLEGAL_DATA, probe.read(ref xyY));
            probe.Close();
        }

        [Fact]
        public void JETI_DLLWrapper_MeasuresXYZ()
        {
            Light("0.25,0.5,100");
            JETI_DLLWrapper jeti = new JETI_DLLWrapper();
            uint device;
            Assert.True(jeti.probeConnection(out device));
            float X, Y, Z;
            Assert.True(jeti.measuredDataXYZ(ref device, out X, out Y, out Z));
            // From x 0.25, y 0.5, Y 100: X = x·Y/y = 50 and Z = (1−x−y)·Y/y = 50.
            Assert.Equal(50f, X, 3);
            Assert.Equal(100f, Y, 3);
            Assert.Equal(50f, Z, 3);

            Light(null);
            // Without PROBE_LIGHT the measurement fails and returns false.
            Assert.False(jeti.measuredDataXYZ(ref device, out X, out Y, out Z));
        }

        [Fact]
        public void MinoltaCs200_AveragesTheReadings()
        {
            Light(TWO_READINGS);
            MinoltaCs200 probe = new MinoltaCs200(2);
            Assert.True(Connect(probe));
            AssertRead(probe, 2250, 4500, 90f);
            probe.Close();
        }

        [Fact]
        public void MinoltaCs200_EndsTheReadWhenTheProbeStopsAnswering()
        {
            Light(TWO_READINGS);
            MinoltaCs200 probe = new MinoltaCs200(2);
            Assert.True(Connect(probe));
            // Unsetting the light after connecting makes the CA answer with a COM error, which
            // read turns into ILLEGAL_DATA.
            Light(null);
            CIExyY xyY = new CIExyY();
            Assert.Equal(ProbeStatus.ILLEGAL_DATA, probe.read(ref xyY));
            probe.Close();
        }

        [Fact]
        public void KleinK10_AveragesTheReadings()
        {
            Light(TWO_READINGS);
            KleinK10 probe = new KleinK10("COM3", 2);
            Assert.True(probe.isConnected());
            AssertRead(probe, 2250, 4500, 90f);
            probe.Close();
        }

        [Fact]
        public void KleinK10_EndsTheReadOnAMeasurementError()
        {
            Light(TWO_READINGS);
            KleinK10 probe = new KleinK10("COM3", 2);
            // KClmtr's getNextMeasurement then returns error code 1, which read turns into
            // ILLEGAL_DATA.
            Light(null);
            CIExyY xyY = new CIExyY();
            Assert.Equal(ProbeStatus.ILLEGAL_DATA, probe.read(ref xyY));
        }

        [Fact]
        public void KleinK10_EndsTheReadWhileThePortIsClosed()
        {
            Light(TWO_READINGS);
            KleinK10 probe = new KleinK10("COM3", 2);
            Assert.True(probe.isConnected());
            probe.Close();
            CIExyY xyY = new CIExyY();
            // A closed port gives NO_PROBE, unlike the ILLEGAL_DATA of a failed measurement.
            Assert.Equal(ProbeStatus.NO_PROBE, probe.read(ref xyY));
        }

        [Fact]
        public void MinoltaUsb_AveragesTheReadingsWithTheOffsetsAdded()
        {
            Light(TWO_READINGS);
            MinoltaUsb probe = new MinoltaUsb(2);
            probe.setOffset(1, 2, 3);
            Assert.True(Connect(probe));
            AssertRead(probe, 2260, 4520, 93f);
            probe.Close();
        }

        [Fact]
        public void MinoltaUsb_NamesTheProbeTypeFromItsTypeNumber()
        {
            Light(TWO_READINGS);
            MinoltaUsb probe = new MinoltaUsb(1);
            Assert.True(Connect(probe));
            // Each type number from CA200_PROBE_TYPENO must map to the named model.
            string[,] types = { { "2113", "CA-210" }, { "2500", "CA-310" }, { "2114", "CA-100" } };
            for (int i = 0; i < types.GetLength(0); i++)
            {
                Environment.SetEnvironmentVariable("CA200_PROBE_TYPENO", types[i, 0]);
                Assert.Equal(types[i, 1], probe.getMessageString(Resources.GET_MESSAGE_PROBE_TYPE));
            }
            // The unset variable returns TypeNO to its default, 2100, for later tests.
            Environment.SetEnvironmentVariable("CA200_PROBE_TYPENO", null);
            probe.Close();
        }

        /// <summary>
        /// A serial device stand-in from stubs/, on a pseudo-terminal linked at Port.
        /// </summary>
        private sealed class Device : IDisposable
        {
            /// <summary>
            /// A unique temporary path, so that devices of separate tests never share a port.
            /// </summary>
            public readonly string Port = Path.Combine(Path.GetTempPath(), "sysaria-" + Guid.NewGuid().ToString("N"));
            private readonly Process process;

            public Device(string program, string readings)
            {
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), Port);
                start.UseShellExecute = false;
                // PROBE_LIGHT is set only in the child's environment, not in the test process.
                start.EnvironmentVariables["PROBE_LIGHT"] = readings;
                process = Process.Start(start);
                // Waits at most 50 × 100 ms = 5 s for the device to create the port link, and goes
                // on even if it never appears.
                for (int i = 0; i < 50 && !File.Exists(Port); i++)
                {
                    Thread.Sleep(100);
                }
            }

            /// <summary>Sends the device program a signal, such as STOP or CONT.</summary>
            public void Signal(string name)
            {
                // STOP suspends the device process and CONT resumes it.
                Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
            }

            public void Dispose()
            {
                process.Kill();
                File.Delete(Port);
            }
        }

        [Fact]
        public void PhotoResearchPR_AveragesTheReadingsAndNamesTheModel()
        {
            using (Device device = new Device("pr_device", TWO_READINGS))
            {
                // The PR driver finds its port through the Win32_SerialPort caption, which maps
                // COM5 to the device's path.
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", "PR Instrument (COM5)=" + device.Port);
                PhotoResearchPR probe = new PhotoResearchPR(2);
                Assert.True(Connect(probe));
                Assert.True(probe.init());
                AssertRead(probe, 2250, 4500, 90f);
                // The model name comes from the device program.
                Assert.Equal("PR-650", probe.getProbeType());
                probe.Close();
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);
            }
        }

        [Fact]
        public void PhotoResearchPR_ConnectsAgainWhenItsPortIsListedAgain()
        {
            using (Device device = new Device("pr_device", TWO_READINGS))
            {
                string listed = "PR Instrument (COM5)=" + device.Port;
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", listed);
                PhotoResearchPR probe = new PhotoResearchPR(2);
                Assert.True(Connect(probe));
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);
                // With the port no longer listed, the driver reports no connection.
                Assert.False(probe.isConnected());
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", listed);
                // Listing the port again is enough for the driver to reconnect.
                Assert.True(Connect(probe));
                probe.Close();
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);
            }
        }

        [Fact]
        public void Pm5639_ReadsTheLinesItSends()
        {
            using (Device device = new Device("pm5639_device", "0.25,0.5,100"))
            {
                Pm5639 probe = new Pm5639(device.Port, 9600, 2);
                Assert.True(Connect(probe));
                // With one reading, the average of two reads equals it: x4 2500, y4 5000, Y 100.
                AssertRead(probe, 2500, 5000, 100f);
                probe.Close();
            }
        }

        [Fact]
        public void Pm5639_ConnectsAgainAfterAReadTimesOut()
        {
            using (Device device = new Device("pm5639_device", "0.25,0.5,100"))
            {
                Pm5639 probe = new Pm5639(device.Port, 9600, 2);
                Assert.True(Connect(probe));
                device.Signal("STOP");
                CIExyY xyY = new CIExyY();
                // The suspended device doesn't answer, so the read times out with NO_PROBE and the
                // driver drops its connection.
                Assert.Equal(ProbeStatus.NO_PROBE, probe.read(ref xyY));
                Assert.False(probe.isConnected());
                device.Signal("CONT");
                // After CONT the same probe object connects again.
                Assert.True(Connect(probe));
                probe.Close();
            }
        }
    }
}
