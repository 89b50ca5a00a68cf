/*
 * Tests that drive the shared host through typed "set" and "run" commands and check what it prints
 * and the module values that result. Each test gets the same Host with an emptied module list, or
 * builds a new one with TestHost.Start to capture what Load prints. Values are read back with
 * TestHost.Value, which gives null while a module or property does not exist. Timing checks poll
 * with TestHost.WaitFor.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyIoT.Host;
using GenericDriver;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// xUnit creates a class instance per test, so this runs before each test and clears the module
    /// list while keeping the one host.
    /// </summary>
    private readonly Host host = TestHost.Shared;

    [Fact]
    public void Program002RunPrintsCron1()
    {
        Assert.Contains("cron1", TestHost.Capture(() => host.Command("run")));
    }

    [Fact]
    public async Task Program003SwitchesTheOutputsOffAtOnceAndTheSensorThreeSecondsLater()
    {
        host.Command("set Virtual N14S0 Sensor.DigitalValue 0");
        host.Command("set Virtual N13S0 Sensor.DigitalValue 1");
        host.Command("set Virtual N14S0 Sensor.AnalogValue 1");
        // N15S0 must not exist before the trigger, so its later "0" comes from the change below.
        Assert.Null(TestHost.Value("Virtual", "N15S0", "Sensor.DigitalValue"));

        Stopwatch watch = Stopwatch.StartNew();
        // Run on a pool thread so the test can poll values while the command is still running. It
        // is awaited at the end so its exceptions still fail the test.
        Task change = Task.Run(() => host.Command("set Virtual N14S0 Sensor.DigitalValue 1"));

        // The outputs must reach 0 within 1000 ms while N14S0 itself is still 1.
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Virtual", "N17S0", "Sensor.DigitalValue") == "0", 1000));
        Assert.Equal("0", TestHost.Value("Virtual", "N15S0", "Sensor.DigitalValue"));
        Assert.Equal("0", TestHost.Value("Virtual", "N16S0", "Sensor.DigitalValue"));
        Assert.Equal("1", TestHost.Value("Virtual", "N14S0", "Sensor.DigitalValue"));
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Virtual", "N14S0", "Sensor.DigitalValue") == "0", 5000));
        // About three seconds from the trigger, with 100 ms slack below.
        Assert.InRange(watch.ElapsedMilliseconds, 2900, 5000);
        await change;
    }

    [Fact]
    public void Program004SetupReadsN19S0WithoutError()
    {
        host.Command("set Virtual N19S0 Sensor.DigitalValue 1");

        TestHost.Start(out string printed);

        // The absence of this text is what counts as reading N19S0 without error.
        Assert.DoesNotContain("Program 3 Setup", printed);
    }

    [Fact]
    public void Program005WarnsOfBatteriesBelowThirty()
    {
        TestHost.AddModule("MySensors", "N1S0", Module.DeviceTypes.DRCMSTemperature, "Status.Battery").Description = "low";
        TestHost.AddModule("MySensors", "N2S0", Module.DeviceTypes.DRCMSTemperature, "Status.Battery").Description = "edge";
        TestHost.AddModule("MySensors", "N3S0", Module.DeviceTypes.DRCMSTemperature, "Sensor.Temperature").Description = "mains";
        // 29.5 is below 30 and gets a warning. Exactly 30 does not, and N3S0 has no battery
        // property, so it is not listed.
        host.Command("set MySensors N1S0 Status.Battery 29.5");
        host.Command("set MySensors N2S0 Status.Battery 30");

        TestHost.Start(out string printed);

        Assert.Contains("ModuleMySensors N1S0:low", printed);
        Assert.Contains("Change battery in module: MySensors N1S0:low, battery: 29.5%", printed);
        Assert.Contains("ModuleMySensors N2S0:edge", printed);
        Assert.DoesNotContain("N2S0:edge, battery", printed);
        Assert.DoesNotContain("N3S0", printed);
    }

    [Fact]
    public void Program006SwitchesRPiGpioOnInSetupAndRunPrintsCron2()
    {
        Stopwatch watch = Stopwatch.StartNew();
        Host started = TestHost.Start(out _);

        // Load of a fresh host takes at least 500 ms.
        Assert.True(watch.ElapsedMilliseconds >= 500);
        Assert.Equal("1", TestHost.Value("RPiGPIO", "N1S4", "Sensor.DigitalValue"));
        Assert.Contains("cron2", TestHost.Capture(() => started.Command("run")));
    }

    [Fact]
    public void Program008PrintsChangesAndSendsN10S0ToTheEsp8266()
    {
        // Stands in for the ESP8266, since TestHost points ESP8266_IP_ADDRESS at 127.0.0.1.
        TcpListener esp = new TcpListener(IPAddress.Loopback, 80);
        esp.Start();
        try
        {
            string printed = TestHost.Capture(() => host.Command("set Virtual N10S0 Sensor.DigitalValue 1"));
            using TcpClient connection = esp.AcceptTcpClient();
            byte[] received = new byte[64];
            // A single read of up to 64 bytes must hold the whole "/gpio/1".
            int length = connection.GetStream().Read(received);

            Assert.Equal("/gpio/1", Encoding.ASCII.GetString(received, 0, length));
            Assert.Contains("Virtual N10S0 in program id 6 property Sensor.DigitalValue value 1", printed);
        }
        finally
        {
            // Frees port 80 even when an assertion fails.
            esp.Stop();
        }

        // With the listener stopped, the output for switching back to 0 is only checked for " at
        // ".
        Assert.Contains(" at ", TestHost.Capture(() => host.Command("set Virtual N10S0 Sensor.DigitalValue 0")));
        string other = TestHost.Capture(() => host.Command("set Virtual N11S0 Sensor.DigitalValue 1"));
        Assert.Contains("Virtual N11S0 in program id 6 property Sensor.DigitalValue value 1", other);
        // N11S0 changes are printed, but nothing is sent over TCP.
        Assert.DoesNotContain("TCP client command", other);
    }
}
