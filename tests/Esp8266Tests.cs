/*
 * Drives the Esp8266 driver end to end in two ways: through the shared host's typed commands, and
 * through EspNode, a TCP client that plays a node and exchanges Esp8266Message frames with the
 * driver. The constructor leaves every test with the driver enabled on port 37602 and debug mode
 * on, and Dispose disables it again. The tests cover the settings commands and the file they are
 * saved to, node inclusion, values and requests sent by nodes, commands sent out to a node,
 * connection status, module removal and frames with a bad CRC. Modules.Instance is one list shared
 * by all tests, so each test that adds modules uses its own node numbers in its addresses (N1 to
 * N8).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EasyIoT.Host;
using Esp8266Driver;
using GenericDriver;
using Xunit;
using Command = Esp8266Driver.Esp8266Message.Command;
using DataType = Esp8266Driver.Esp8266Message.DataType;
using Internal = Esp8266Driver.Esp8266Message.Internal;
using Types = GenericDriver.Module.DeviceTypes;

public class Esp8266Tests : IDisposable
{
    private readonly Host host = TestHost.Shared;

    /// <summary>
    /// The port and debug mode are set again before enabling because earlier tests leave the port
    /// at 40000, 40001 or 40002 and debug mode at 0, and Dispose only disables.
    /// </summary>
    public Esp8266Tests()
    {
        host.Type("Esp8266 SetPort 37602");
        host.Type("Esp8266 SetDebugMode 1");
        // Checking the answer here makes a server that could not start fail the test at once. The
        // busy-port case below shows that a listener which cannot bind leaves GetIsEnabled at "0".
        Assert.Equal("1", host.Type("Esp8266 SetIsEnabled 1"));
    }

    /// <summary>
    /// Disabling after each test releases the port and the accepted clients before the next
    /// constructor enables the driver again.
    /// </summary>
    public void Dispose()
    {
        host.Type("Esp8266 SetIsEnabled 0");
    }

    [Fact]
    public void DisablingStopsTheServerAndEveryClient()
    {
        Assert.Equal("1", host.Type("Esp8266 GetIsEnabled"));
        // Enabling a driver that is already running still answers "1".
        Assert.Equal("1", host.Type("Esp8266 SetIsEnabled 1"));
        using EspNode first = new EspNode(), second = new EspNode();
        // Gives the driver time to accept both connections before it is disabled.
        Thread.Sleep(200);

        Assert.Equal("0", host.Type("Esp8266 SetIsEnabled 0"));

        Assert.Equal("0", host.Type("Esp8266 GetIsEnabled"));
        // IsClosedByDriver waits up to 3 s for the socket to become readable and then expects a
        // zero-byte read, so these checks pass only if the driver closed each accepted client
        // itself.
        Assert.True(first.IsClosedByDriver());
        Assert.True(second.IsClosedByDriver());
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 37602));
    }

    [Fact]
    public void SetPortMovesARunningServerAndKeepsThePortForText()
    {
        // A running server moves to the new port: 40000 accepts a connection and 37602 refuses
        // one.
        Assert.Equal("40000", host.Type("Esp8266 SetPort 40000"));
        new TcpClient("127.0.0.1", 40000).Dispose();
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 37602));

        // Text that is not a number is answered with an empty string, and the stored port stays
        // 40000.
        Assert.Equal("", host.Type("Esp8266 SetPort forty"));
        Assert.Equal("40000", host.Type("Esp8266 GetPort"));
        // 70000 is outside the TCP port range and is answered as 65535, the highest port.
        Assert.Equal("65535", host.Type("Esp8266 SetPort 70000"));

        using TcpListener busy = new TcpListener(IPAddress.Any, 40002);
        busy.Start();
        // Port 40002 is held by the busy listener, so the move leaves the driver disabled. The
        // next constructor sets the port back to 37602.
        host.Type("Esp8266 SetPort 40002");
        Assert.Equal("0", host.Type("Esp8266 GetIsEnabled"));
    }

    [Fact]
    public void DebugModeTurnsTheDriversLogLinesOnAndOff()
    {
        // "yes" is not a number and is answered as "0", which turns debug mode off.
        Assert.Equal("0", host.Type("Esp8266 SetDebugMode yes"));
        // With debug mode off, the only text printed while disabling is the "0" answer itself.
        Assert.Equal("0", TestHost.Capture(() => host.Command("Esp8266 SetIsEnabled 0")).Trim());

        Assert.Equal("1", host.Type("Esp8266 SetDebugMode 1"));
        // With debug mode on, enabling prints a log line that contains "ESP8266 Connect".
        Assert.Contains("ESP8266 Connect", TestHost.Capture(() => host.Command("Esp8266 SetIsEnabled 1")));
    }

    [Fact]
    public void SettersSaveTheSettingsAndLoadConfigReadsThemBack()
    {
        host.Type("Esp8266 SetPort 40001");
        host.Type("Esp8266 SetDebugMode 0");

        // A new driver that only calls LoadConfig reads back the port and debug mode. This shows
        // that each setter saves config/Esp8266.xml at once, without a separate save call.
        Esp8266 restarted = new Esp8266();
        restarted.LoadConfig();

        Assert.Contains("<Port>40001</Port>", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config", "Esp8266.xml")));
        Assert.Equal("40001", restarted.GetPort());
        Assert.Equal("0", restarted.GetDebugMode());
    }

    [Fact]
    public async Task InclusionGivesTheLowestFreeIdAndAddsThePresentedSensors()
    {
        // Node 1 is already taken by N1S0, so the lowest free id to hand out is 2.
        TestHost.AddModule("Esp8266", "N1S0", Types.SENSOR_TEMP);
        // AddNode does not return until inclusion ends, so it runs on a task. The sleep lets it
        // start before the node connects.
        Task<string> addNode = Task.Run(() => host.Type("Esp8266 AddNode"));
        Thread.Sleep(200);
        using (EspNode node = new EspNode())
        {
            // An id request comes from sender 0xFFFF for sensor 0xFF. The answer is I_ID_RESPONSE
            // carrying "2".
            node.Send(0xFFFF, Command.C_INTERNAL, (byte)Internal.I_ID_REQUEST, 0xFF);
            Esp8266Message answer = node.Receive();
            Assert.Equal((byte)Internal.I_ID_RESPONSE, answer.Msg.Header.Type);
            Assert.Equal("2", answer.getMessageString());

            // Presenting sensors 0 and 1 as SENSOR_TEMP and DIMMER creates N2S0 and N2S1. AddNode
            // answers with their addresses joined by ", ".
            node.Send(2, Command.C_PRESENTATION, (byte)Types.SENSOR_TEMP, 0);
            node.Send(2, Command.C_PRESENTATION, (byte)Types.DIMMER, 1);
        }

        Assert.Equal("N2S0, N2S1", await addNode);
        Module temperature = Modules.Instance.ModuleList.Find(m => m.Domain == "Esp8266" && m.Address == "N2S0");
        // temperature has the same value as SENSOR_TEMP, and the driver gives the module the
        // property that belongs to that type.
        Assert.Equal(Types.temperature, temperature.DeviceType);
        Assert.NotNull(temperature.FindProperty("Sensor.Temperature"));
        Assert.NotNull(Modules.Instance.ModuleList.Find(m => m.Address == "N2S1").FindProperty("Sensor.DimmerLevel"));

        using EspNode late = new EspNode();
        // Once AddNode has returned, inclusion is over: an id request gets no answer within 1 s,
        // and a presentation no longer creates a module.
        late.Send(0xFFFF, Command.C_INTERNAL, (byte)Internal.I_ID_REQUEST, 0xFF);
        Assert.Null(late.Receive(1000));
        late.Send(2, Command.C_PRESENTATION, (byte)Types.SENSOR_TEMP, 5);
        Assert.Null(Modules.Instance.ModuleList.Find(m => m.Address == "N2S5"));
    }

    [Fact]
    public void ValuesOfKnownModulesReachTheHost()
    {
        TestHost.AddModule("Esp8266", "N3S0", Types.SENSOR_TEMP, "Sensor.Temperature");
        TestHost.AddModule("Esp8266", "N3S1", Types.binary, "Sensor.DigitalValue");
        using EspNode node = new EspNode();

        // The value is stored as the text that was sent, unit included.
        node.Send(3, Command.C_SET, (byte)DataType.V_TEMP, 0, "21.5 °C");
        // Two frames arrive in one TCP write, so the driver has to split what it reads. The
        // battery frame (sensor 0xFF) sets Status.Battery on every module of node 3.
        node.Write(EspNode.Frame(3, Command.C_SET, (byte)DataType.V_TEMP, 1, "22").Concat(EspNode.Frame(3, Command.C_INTERNAL, (byte)Internal.I_BATTERY_LEVEL, 0xFF, "87")).ToArray());

        Assert.True(TestHost.WaitFor(() => TestHost.Value("Esp8266", "N3S1", "Status.Battery") == "87"));
        Assert.Equal("87", TestHost.Value("Esp8266", "N3S0", "Status.Battery"));
        Assert.Equal("21.5 °C", TestHost.Value("Esp8266", "N3S0", "Sensor.Temperature"));
        // The V_TEMP for sensor 1 does not give N3S1 a Sensor.Temperature, because that module has
        // only Sensor.DigitalValue.
        Assert.Null(TestHost.Value("Esp8266", "N3S1", "Sensor.Temperature"));
    }

    [Fact]
    public void RequestsPingsAndTimeRequestsAreAnswered()
    {
        // The stored value is set directly in the module list, so the answer to the request must
        // come from there.
        TestHost.AddModule("Esp8266", "N4S0", Types.SENSOR_TEMP, "Sensor.Temperature").Properties[0].Value = "19.5";
        using EspNode node = new EspNode();

        // A C_REQ for V_TEMP on sensor 0 is answered with a C_SET of the stored "19.5". A ping is
        // answered with I_PING_RESPONSE.
        node.Send(4, Command.C_REQ, (byte)DataType.V_TEMP, 0);
        Esp8266Message value = node.Receive();
        node.Send(4, Command.C_INTERNAL, (byte)Internal.I_PING, 0xFF);
        Esp8266Message pong = node.Receive();
        node.Send(4, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF);
        Esp8266Message time = node.Receive();

        Assert.Equal((byte)Command.C_SET, value.Msg.Header.Command);
        Assert.Equal((byte)DataType.V_TEMP, value.Msg.Header.Type);
        Assert.Equal("19.5", value.getMessageString());
        Assert.Equal((byte)Internal.I_PING_RESPONSE, pong.Msg.Header.Type);
        Assert.Equal((byte)Internal.I_TIME, time.Msg.Header.Type);
        // The time answer is Unix seconds. The range allows 5 s of delay before the check and 1 s
        // of clock skew after it.
        Assert.InRange(long.Parse(time.getMessageString()), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);
    }

    [Fact]
    public void ACommandForAModuleReachesItsNode()
    {
        TestHost.AddModule("Esp8266", "N5S0", Types.relay, "Sensor.DigitalValue");
        using EspNode node = new EspNode();
        // The ping makes node 5 known on this connection before a command goes to it. Its answer
        // is read here so that the next Receive gets the command.
        node.Send(5, Command.C_INTERNAL, (byte)Internal.I_PING, 0xFF);
        node.Receive();

        host.Command("set Esp8266 5S0 Sensor.DigitalValue 1");
        host.Command("set Esp8266 N5S0 Sensor.DigitalValue 1");
        // Sensor.DigitalValue goes out as a C_SET of V_DIGITAL_VALUE for sensor 0, carrying "1"
        // and a valid CRC.
        Esp8266Message command = node.Receive();

        Assert.Equal((byte)Command.C_SET, command.Msg.Header.Command);
        Assert.Equal((byte)DataType.V_DIGITAL_VALUE, command.Msg.Header.Type);
        Assert.Equal(0, command.Msg.Header.Sensor);
        Assert.Equal("1", command.getMessageString());
        Assert.True(command.IsCRCOk());
    }

    [Fact]
    public void ANodeIsConnectedUntilItClosesOrGoesSilent()
    {
        TestHost.AddModule("Esp8266", "N6S0", Types.relay, "Status.Connection");
        TestHost.AddModule("Esp8266", "N6S1", Types.binary, "Status.Connection");
        EspNode node = new EspNode();
        // Any frame from node 6 sets Status.Connection to "1" on every module of that node.
        node.Send(6, Command.C_INTERNAL, (byte)Internal.I_PING, 0xFF);
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Esp8266", "N6S1", "Status.Connection") == "1"));
        Assert.Equal("1", TestHost.Value("Esp8266", "N6S0", "Status.Connection"));

        // Closing the connection sets it back to "0".
        node.Dispose();
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Esp8266", "N6S0", "Status.Connection") == "0"));

        using EspNode silent = new EspNode();
        silent.Send(6, Command.C_INTERNAL, (byte)Internal.I_PING, 0xFF);
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Esp8266", "N6S0", "Status.Connection") == "1"));
        Stopwatch watch = Stopwatch.StartNew();
        // A node that stays connected but sends nothing after its ping is marked "0" between 11 s
        // and 15 s later.
        Assert.True(TestHost.WaitFor(() => TestHost.Value("Esp8266", "N6S0", "Status.Connection") == "0", 15000));
        Assert.InRange(watch.ElapsedMilliseconds, 11000, 15000);
    }

    [Fact]
    public void RemoveModuleRemovesOnlyThisDriversModule()
    {
        TestHost.AddModule("Esp8266", "N7S0", Types.relay);
        TestHost.AddModule("MySensors", "N7S0", Types.DRCMR102);

        // RemoveModule answers "1" when it removes a module and "0" when there is none. The
        // MySensors module at the same address stays.
        Assert.Equal("1", host.Type("Esp8266 RemoveModule N7S0"));
        Assert.Equal("0", host.Type("Esp8266 RemoveModule N7S0"));
        Assert.Single(Modules.Instance.ModuleList, m => m.Address == "N7S0");
    }

    [Fact]
    public void AFrameWithAWrongCrcIsLoggedAndChangesNothing()
    {
        TestHost.AddModule("Esp8266", "N8S0", Types.SENSOR_TEMP, "Sensor.Temperature");
        using EspNode node = new EspNode();
        byte[] frame = EspNode.Frame(8, Command.C_SET, (byte)DataType.V_TEMP, 0, "30");
        // Flipping one bit in the last header byte must make the CRC check fail.
        frame[Esp8266Message.HEADER_SIZE - 1] ^= 0x01;

        string printed = TestHost.Capture(() => node.Write(frame));

        Assert.Contains("Invalid CRC", printed);
        // An added property starts as an empty string, so "" shows that the 30 in the frame was
        // never stored.
        Assert.Equal("", TestHost.Value("Esp8266", "N8S0", "Sensor.Temperature"));
    }
}
