/*
 * Drives LaserController, detectports and TextBoxLogger against simulated lasers, each started as
 * a separate mono process that links a pseudo-terminal under a fixed device path. Every test opens
 * the simulators it needs in using blocks, so they are killed and their links removed before the
 * next test starts. The assembly-level attribute in TextBoxLoggerTests.cs turns off parallel runs,
 * so two tests never try to create the same path at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LaserPanelUserControl;
using Xunit;

public class LaserTests
{
    /// <summary>
    /// OTHER is used for a simulator that reports a maker other than IPS.
    /// </summary>
    const string HPU = "/dev/ttyUSB90", LPU = "/dev/ttyUSB91", OTHER = "/dev/ttyUSB92";
    const string FAULT = "12, 3, \"Overtemperature\"";
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with a fresh logger
    /// and text box.
    /// </summary>
    readonly TextBoxLogger log = new TextBoxLogger(new TextBox { Multiline = true });

    // Starts a simulated laser from stubs/ and stops it on Dispose.
    sealed class Laser : IDisposable
    {
        readonly Process process;

        public Laser(string port, string model, params string[] options)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimulatedLaser.exe");
            // Each option is wrapped in quotes with inner quotes backslash-escaped, so FAULT, with
            // its commas, spaces and quoted text, reaches the simulator as one argument.
            string args = string.Join(" ", Array.ConvertAll(options, o => "\"" + o.Replace("\"", "\\\"") + "\""));
            process = Process.Start("mono", exe + " " + port + " " + model + " SN-" + model + " 976nm 1.2 " + args);
            // Polls up to 100 times at 100 ms, about 10 s, for the link to appear; if it never
            // does, the constructor returns anyway and the test's later asserts fail.
            for (int i = 0; i < 100 && !File.Exists(port); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            // kill sends SIGTERM, on which the simulator removes its link and exits; the second
            // wait makes sure it has gone before the next simulator reuses the path.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }

    LaserController Connect(string port)
    {
        var laser = new LaserController(port);
        Assert.True(laser.connecttoPort(log));
        return laser;
    }

    /// <summary>
    /// Identity fields come back with the space after each comma, and raw replies end in "\r", so "
    /// SN-HPU-976" is trimmed to "SN-HPU-976" before comparing.
    /// </summary>
    static string[] Trim(params string[] fields) => Array.ConvertAll(fields, f => f.Trim());

    [Fact]
    public void GetValidPorts_ListsTheLasersAndLogsTheOtherDevice()
    {
        string path = Path.GetTempFileName();
        // Logging to a file keeps the message about the ACME device, which never appears in the
        // returned list.
        log.setFilePath(path);
        log.setFileLogging(true);
        using (new Laser(HPU, "HPU-976"))
        using (new Laser(LPU, "LPU-808"))
        using (new Laser(OTHER, "X-1", "--maker", "ACME"))
        {
            var ports = detectports.getvalidports(log);
            // Sorting makes the comparison independent of the order in which ports are scanned.
            ports.Sort();
            Assert.Equal(new[] { " SN-HPU-976, HPU-976, 976nm:" + HPU, " SN-LPU-808, LPU-808, 976nm:" + LPU }, ports);
        }
        Assert.Contains(OTHER + " does not identify correctly", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void AttemptConnection_OpensTheHpuLaserOnly()
    {
        // An empty port name makes attemptConnection find the port itself; with only the LPU
        // simulator running it is expected to fail after two tries.
        var laser = new LaserController("");
        using (new Laser(LPU, "LPU-808"))
        {
            Assert.False(laser.attemptConnection(log));
            Assert.Equal(2, laser.connectionTries);
            using (new Laser(HPU, "HPU-976"))
            {
                Assert.True(laser.attemptConnection(log));
                Assert.Equal(new[] { "HPU-976", "SN-HPU-976", "1.2", HPU },
                    Trim(laser.model, laser.serial, laser.fwVersion, laser.connection.PortName));
                Assert.True(laser.isConnected && laser.connection.IsOpen);
                laser.Disconnect();
            }
        }
    }

    [Fact]
    public void ConnectToPort_FillsTheIdentity_AndRefusesAnotherMaker()
    {
        using (new Laser(HPU, "HPU-976"))
        using (new Laser(OTHER, "X-1", "--maker", "ACME"))
        {
            var laser = Connect(HPU);
            Assert.Equal(new[] { "HPU-976", "SN-HPU-976", "976nm", "1.2" },
                Trim(laser.model, laser.serial, laser.wavelength, laser.fwVersion));
            // testport is expected to return the raw *IDN? reply, including the "\r" left from the
            // simulator's "\r\n" line ending.
            Assert.Equal("IPS, HPU-976, SN-HPU-976, 976nm, 1.2\r", laser.testport());
            laser.Disconnect();
            // The ACME simulator answers *IDN? like a laser but under another maker, and the
            // connection must be refused.
            Assert.False(new LaserController(OTHER).connecttoPort(log));
        }
    }

    [Fact]
    public void Disconnect_ClosesThePortSoItConnectsAgain()
    {
        using (new Laser(HPU, "HPU-976"))
        {
            var laser = Connect(HPU);
            laser.Disconnect();
            Assert.False(laser.isConnected || laser.connection.IsOpen);
            Assert.True(laser.connecttoPort(log));
            laser.Disconnect();
        }
    }

    [Fact]
    public void SendCommand_SetsWhatSendQueryReads_AndThrowsWithTheLasersError()
    {
        using (new Laser(HPU, "HPU-976"))
        {
            var laser = Connect(HPU);
            laser.sendCommand("POW 5", log);
            // The simulator stores "5" under "POW", so the query reads back the value just set,
            // with its trailing "\r".
            Assert.Equal("5\r", laser.sendQuery("POW?", log));
            // The unknown header makes the simulator queue a -113 error, and sendCommand is
            // expected to throw with its text.
            Assert.Contains("Undefined header", Assert.Throws<Exception>(() => laser.sendCommand("BOGUS", log)).Message);
            laser.Disconnect();
        }
    }

    [Fact]
    public void SendBasicCommand_ReturnsTheReplyOrNothing_AndSendQueryThrowsWithTheErrorLeft()
    {
        using (new Laser(HPU, "HPU-976"))
        {
            var laser = Connect(HPU);
            Assert.Equal("", laser.sendBasicCommand("POW 6", log));
            Assert.Equal("6\r", laser.sendBasicCommand("POW?", log));
            // Unlike sendCommand, this is expected to return "" without throwing and to leave the
            // queued error in place, so the next sendQuery is the call that reports it.
            Assert.Equal("", laser.sendBasicCommand("BOGUS", log));
            Assert.Contains("Undefined header", Assert.Throws<Exception>(() => laser.sendQuery("POW?", log)).Message);
            laser.Disconnect();
        }
    }

    [Fact]
    public void SendCommandAndQuery_ThrowOnAQueuedFault()
    {
        using (new Laser(HPU, "HPU-976", "--fault", FAULT))
        {
            var laser = Connect(HPU);
            // The fault is queued from start-up; the next assertion expects its text to be
            // reported again after this first throw.
            Assert.Throws<Exception>(() => laser.sendCommand("POW 5", log));
            Assert.Contains(FAULT, Assert.Throws<Exception>(() => laser.sendQuery("*IDN?", log)).Message);
            laser.Disconnect();
        }
    }
}
