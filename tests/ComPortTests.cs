/*
 * Tests ComPort against modem processes started by the stubs/modem program, each exposed as a tty
 * device. Attach starts one and records its process id, and Dispose kills every recorded process
 * and deletes its /dev node and /sys/class/tty directory. The constructor refuses to run unless
 * SERIAL_ROOM is "inside". Parallel runs are disabled because every test uses the same fixed
 * device names, such as /dev/ttyUSB0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaZo.Tests
{
    /// <summary>
    /// Runs the real ComPort against stand-in modems (stubs/modem) inside stubs/serial-room, where
    /// they are the only serial ports. Each test attaches its own modems and stops them at its end.
    /// </summary>
    public class ComPortTests : IDisposable
    {
        /// <summary>
        /// Holds the pid and device name of each attached modem so that Dispose can stop and remove
        /// them. xUnit builds a new instance for each test, so this list only covers the current
        /// test.
        /// </summary>
        private readonly List<(int Pid, String Name)> modems = new List<(int, String)>();
        private readonly ComPort comPort = new ComPort();

        public ComPortTests()
        {
            // Checked before any test body runs, so no test touches real ports outside the room.
            if (Environment.GetEnvironmentVariable("SERIAL_ROOM") != "inside")
            {
                throw new InvalidOperationException(
                    "Run the tests through stubs/serial-room (stubs/serial-room dotnet test tests): outside it the ports are the machine's own.");
            }
        }

        /// <summary>
        /// Settings follow the name as positional arguments. The tests pass a PIN, then a PUK, then
        /// a SIM identity, with empty strings for positions they leave unset.
        /// </summary>
        private void Attach(String name, params String[] settings)
        {
            String directory = AppContext.BaseDirectory;
            // Climbs from the test output directory to the first ancestor that contains
            // stubs/modem. If none exists, GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(directory, "stubs", "modem")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(directory, "stubs", "modem"));
            start.ArgumentList.Add(name);
            foreach (String setting in settings)
            {
                start.ArgumentList.Add(setting);
            }
            start.RedirectStandardOutput = true;
            using (Process modem = Process.Start(start))
            {
                // ReadToEnd waits until the launcher closes its output. The launcher then exits,
                // and the process it reports, parsed below, keeps serving the port.
                String pid = modem.StandardOutput.ReadToEnd();
                modem.WaitForExit();
                // A nonzero exit fails the test before a pid is recorded, so Dispose never touches
                // that modem.
                Assert.Equal(0, modem.ExitCode);
                modems.Add((int.Parse(pid), name));
            }
        }

        public void Dispose()
        {
            foreach ((int pid, String name) in modems)
            {
                using (Process socat = Process.GetProcessById(pid))
                {
                    // The process is killed and awaited before its device node and sysfs entry are
                    // deleted.
                    socat.Kill();
                    socat.WaitForExit();
                }
                File.Delete("/dev/" + name);
                Directory.Delete("/sys/class/tty/" + name, true);
            }
        }

        [Fact]
        public void DetectModemAndGetPortFindTheModem()
        {
            Attach("ttyUSB0");
            Assert.True(comPort.DetectModem());
            Assert.Equal("/dev/ttyUSB0", comPort.GetPort());
        }

        [Fact]
        public void NoPortFindsNothing()
        {
            // When no modem is attached, both scans come back empty.
            Assert.False(comPort.DetectModem());
            Assert.Equal("", comPort.GetPort());
        }

        [Fact]
        public void ScansSkipAListedPortThatCannotBeOpened()
        {
            Attach("ttyUSB0");
            // A usb-serial port (major 188) with no driver behind it, as when a modem is gone.
            Directory.CreateDirectory("/sys/class/tty/ttyUSB9/device/tty");
            using (Process mknod = Process.Start("mknod", "/dev/ttyUSB9 c 188 9"))
            {
                mknod.WaitForExit();
                Assert.Equal(0, mknod.ExitCode);
            }
            // The finally block deletes the hand-made node even if an assertion fails, because
            // Dispose only knows about attached modems.
            try
            {
                Assert.True(comPort.DetectModem());
                Assert.Equal("/dev/ttyUSB0", comPort.GetPort());
                Assert.Contains("+CPIN: READY", comPort.DetectSIM());
                Assert.Contains("001010123456789", comPort.ReadSIM());
            }
            finally
            {
                File.Delete("/dev/ttyUSB9");
                Directory.Delete("/sys/class/tty/ttyUSB9", true);
            }
        }

        [Fact]
        public void DetectSIMRepliesWithTheLockedStatus()
        {
            // A SIM that expects PIN 1234 reports the SIM PIN status until it is unlocked.
            Attach("ttyUSB0", "1234");
            Assert.Contains("+CPIN: SIM PIN", comPort.DetectSIM());
        }

        [Fact]
        public void ReadSIMTakesTheIdentityOfTheReadySIM()
        {
            Attach("ttyUSB0", "1234");
            // The first modem is locked and the second is ready. ReadSIM must skip the locked one
            // and return the ready SIM's identity.
            Attach("ttyUSB1", "", "", "001019876543210");
            Assert.Contains("001019876543210", comPort.ReadSIM());
        }

        [Fact]
        public void ReadSIMOfALockedSIMIsEmpty()
        {
            Attach("ttyUSB0", "1234");
            Assert.Equal("", comPort.ReadSIM());
        }

        [Fact]
        public void SupplyPINSendsTheDigitsAndUnlocksTheSIM()
        {
            Attach("ttyUSB0", "1234");
            // The test passes "12 34" and expects success, so the space between the digits must
            // not matter.
            Assert.True(comPort.SupplyPIN("12 34", "/dev/ttyUSB0"));
            Assert.Contains("+CPIN: READY", comPort.DetectSIM());
        }

        [Fact]
        public void SupplyPINFailsWithAWrongPINOrAnUnknownPort()
        {
            Attach("ttyUSB0", "1234");
            Assert.False(comPort.SupplyPIN("4321", "/dev/ttyUSB0"));
            // A port that was never attached gives false rather than an exception.
            Assert.False(comPort.SupplyPIN("1234", "/dev/ttyUSB9"));
            Assert.Contains("+CPIN: SIM PIN", comPort.DetectSIM());
        }

        [Fact]
        public void SupplyPUKUnblocksTheSIMAfterThreeWrongPINs()
        {
            Attach("ttyUSB0", "1234", "12345678");
            // Three wrong PINs block the SIM. Only the PUK 12345678 together with the new PIN 4321
            // makes it ready again.
            for (int i = 0; i < 3; i++)
            {
                Assert.False(comPort.SupplyPIN("0000", "/dev/ttyUSB0"));
            }
            Assert.True(comPort.SupplyPUK("12345678", "4321", "/dev/ttyUSB0"));
            Assert.Contains("+CPIN: READY", comPort.DetectSIM());
        }
    }
}
