/*
 * Drives the MySensors driver through the shared host's commands and through RadioNode, which
 * exchanges MyMessage frames with the driver. The RadioNode constructor takes a channel in some
 * tests. The constructor leaves every test on channel 100 with debug mode on and the driver
 * enabled. Dispose disables the driver and closes the node. Settings and learnt routes are kept in
 * config/MysensorsConfig.xml, and one test reads and rewrites that file directly.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EasyIoT.Host;
using GenericDriver;
using MySensorsDriver;
using Xunit;
using Command = MySensorsDriver.MyMessage.CommandType;
using DataType = MySensorsDriver.MyMessage.DataType;
using Internal = MySensorsDriver.MyMessage.InternalType;
using SensorType = MySensorsDriver.MyMessage.SensorType;
using Types = GenericDriver.Module.DeviceTypes;

public class MySensorsTests : IDisposable
{
    private static readonly string config = Path.Combine(AppContext.BaseDirectory, "config", "MysensorsConfig.xml");
    private readonly Host host = TestHost.Shared;
    private readonly RadioNode node = new RadioNode();

    public MySensorsTests()
    {
        // The channel is reset because tests below leave it at 127 or 90.
        host.Type("MySensors SetChannel 100");
        host.Type("MySensors SetDebugMode 1");
        Assert.Equal("1", host.Type("MySensors SetIsEnabled 1"));
    }

    public void Dispose()
    {
        host.Type("MySensors SetIsEnabled 0");
        node.Dispose();
    }

    [Fact]
    public void EnablingStartsTheRadioAndDisablingStopsIt()
    {
        Assert.Equal("1", host.Type("MySensors GetIsEnabled"));
        node.Send(1, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF);
        Assert.NotNull(node.Receive());

        // After disabling, a time request gets no answer within 500 ms.
        Assert.Equal("0", host.Type("MySensors SetIsEnabled 0"));

        Assert.Equal("0", host.Type("MySensors GetIsEnabled"));
        node.Send(1, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF);
        Assert.Null(node.Receive(500));
    }

    [Fact]
    public void RadioSettingsAnswerTheStoredValueAndRestartTheRadio()
    {
        // 200 is answered as 127, the highest channel accepted. Text such as "high" is answered
        // with an empty string, and the stored 127 stays.
        Assert.Equal("127", host.Type("MySensors SetChannel 200"));
        Assert.Equal("", host.Type("MySensors SetChannel high"));
        Assert.Equal("127", host.Type("MySensors GetChannel"));
        // A node on channel 127 gets an answer, so setting the channel restarted the radio on it.
        using (RadioNode moved = new RadioNode(127))
        {
            moved.Send(1, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF);
            Assert.NotNull(moved.Receive());
        }

        // The base radio id is five bytes, written as 0x and ten hex digits. "AB" is padded to
        // 0x00000000AB, and "0xZZ" keeps that value.
        Assert.Equal("0x1122334455", host.Type("MySensors SetBaseRadioId 0x1122334455"));
        Assert.Equal("0x00000000AB", host.Type("MySensors SetBaseRadioId AB"));
        Assert.Equal("0x00000000AB", host.Type("MySensors SetBaseRadioId 0xZZ"));
        Assert.Equal("2", host.Type("MySensors SetDataRate 2"));
        // Text the driver cannot read leaves the data rate at 2 and the amplifier level at 1.
        Assert.Equal("2", host.Type("MySensors SetDataRate fast"));
        Assert.Equal("1", host.Type("MySensors SetPowerAmplifierLevel 1"));
        Assert.Equal("1", host.Type("MySensors SetPowerAmplifierLevel max"));
        // Unlike the other setters, debug mode answers "on" with "0", which turns it off.
        Assert.Equal("0", host.Type("MySensors SetDebugMode on"));

        // These three settings are written back because the constructor resets only the channel
        // and debug mode.
        host.Type("MySensors SetBaseRadioId 0xA8A8E1FC00");
        host.Type("MySensors SetDataRate 0");
        host.Type("MySensors SetPowerAmplifierLevel 3");
    }

    [Fact]
    public void SettersAndNewRoutesAreSavedAndLoadConfigReadsThemBack()
    {
        TestHost.AddModule("MySensors", "N2S0", Types.DRCMR102, "Sensor.DigitalValue");
        host.Type("MySensors SetChannel 90");
        using (RadioNode moved = new RadioNode(90))
        {
            // A frame from node 2, sent with last: 3, teaches a route. The routing table stores
            // one byte per node id as two hex digits, FF meaning no route, so node 2's byte
            // becomes 03 and the table starts FFFF03.
            moved.Send(2, Command.C_SET, (byte)DataType.V_LIGHT, 0, "1", last: 3);
            Assert.True(TestHost.WaitFor(() => TestHost.Value("MySensors", "N2S0", "Sensor.DigitalValue") == "1"));
        }

        MySensors restarted = new MySensors();
        restarted.LoadConfig();
        Assert.Equal("90", restarted.GetChannel());
        Assert.Contains("<ChildNodeTable>FFFF03", File.ReadAllText(config));

        // With the table removed from the file, LoadConfig followed by SaveConfig writes a full
        // table: 256 bytes of FF, 512 hex digits.
        File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "<ChildNodeTable>.*</ChildNodeTable>", ""));
        restarted.LoadConfig();
        restarted.SaveConfig();
        Assert.Contains("<ChildNodeTable>" + new string('F', 512) + "</ChildNodeTable>", File.ReadAllText(config));

        // A file that is not valid XML gives the same empty table.
        File.WriteAllText(config, "<MySensorsSettings>");
        MySensors unreadable = new MySensors();
        unreadable.LoadConfig();
        unreadable.SaveConfig();
        Assert.Contains("<ChildNodeTable>" + new string('F', 512) + "</ChildNodeTable>", File.ReadAllText(config));
    }

    [Fact]
    public async Task InclusionGivesTheLowestFreeIdAndAddsThePresentedSensors()
    {
        // Node 1 is taken, so the id handed out is 2.
        TestHost.AddModule("MySensors", "N1S0", Types.DRCMR102);
        Task<string> addNode = Task.Run(() => host.Type("MySensors AddNode"));
        Thread.Sleep(200);

        // An id request comes from sender 0xFF for sensor 0xFF.
        node.Send(0xFF, Command.C_INTERNAL, (byte)Internal.I_ID_REQUEST, 0xFF);
        MyMessage answer = node.Receive();
        node.Send(2, Command.C_PRESENTATION, (byte)SensorType.S_TEMP, 0);
        node.Send(2, Command.C_PRESENTATION, (byte)SensorType.S_DIMMER, 1);

        Assert.Equal((byte)Internal.I_ID_RESPONSE, answer.Msg.Header.Type);
        Assert.Equal("2", answer.getMessageString());
        Assert.Equal("N2S0, N2S1", await addNode);
        Module temperature = Modules.Instance.ModuleList.Find(m => m.Domain == "MySensors" && m.Address == "N2S0");
        // S_TEMP becomes DRCMSTemperature here, while the Esp8266 driver uses temperature.
        Assert.Equal(Types.DRCMSTemperature, temperature.DeviceType);
        Assert.NotNull(temperature.FindProperty("Sensor.Temperature"));
        // A command to the new dimmer goes out as V_DIMMER, so the presented module can be
        // reached.
        host.Command("set MySensors N2S1 Sensor.DimmerLevel 40");
        Assert.Equal((byte)DataType.V_DIMMER, node.Receive().Msg.Header.Type);

        // After inclusion, an id request and a presentation get no answer and create no module.
        node.Send(0xFF, Command.C_INTERNAL, (byte)Internal.I_ID_REQUEST, 0xFF);
        node.Send(2, Command.C_PRESENTATION, (byte)SensorType.S_TEMP, 5);
        Assert.Null(node.Receive(500));
        Assert.Null(Modules.Instance.ModuleList.Find(m => m.Address == "N2S5"));
    }

    [Fact]
    public void ValuesOfKnownModulesReachTheHost()
    {
        TestHost.AddModule("MySensors", "N3S0", Types.DRCMSTemperature, "Sensor.Temperature");
        TestHost.AddModule("MySensors", "N3S1", Types.DRCMR102, "Sensor.DigitalValue");

        node.Send(3, Command.C_SET, (byte)DataType.V_TEMP, 0, "21.5 °C");
        // The V_LIGHT text "7" is stored as "0" in Sensor.DigitalValue, not as the text that was
        // sent.
        node.Send(3, Command.C_SET, (byte)DataType.V_LIGHT, 1, "7");
        node.Send(3, Command.C_SET, (byte)DataType.V_TEMP, 1, "22");
        // The battery frame sets Status.Battery on every module of node 3.
        node.Send(3, Command.C_INTERNAL, (byte)Internal.I_BATTERY_LEVEL, 0xFF, "55");

        Assert.True(TestHost.WaitFor(() => TestHost.Value("MySensors", "N3S1", "Status.Battery") == "55"));
        Assert.Equal("55", TestHost.Value("MySensors", "N3S0", "Status.Battery"));
        Assert.Equal("21.5 °C", TestHost.Value("MySensors", "N3S0", "Sensor.Temperature"));
        Assert.Equal("0", TestHost.Value("MySensors", "N3S1", "Sensor.DigitalValue"));
        Assert.Null(TestHost.Value("MySensors", "N3S1", "Sensor.Temperature"));
    }

    [Fact]
    public void RequestsParentSearchesAndTimeRequestsAreAnswered()
    {
        TestHost.AddModule("MySensors", "N4S0", Types.DRCMR102, "Sensor.DigitalValue").Properties[0].Value = "1";

        // A C_REQ is answered with a C_SET of the stored value, addressed to node 4.
        node.Send(4, Command.C_REQ, (byte)DataType.V_LIGHT, 0);
        MyMessage value = node.Receive();
        node.Send(4, Command.C_INTERNAL, (byte)Internal.I_PING, 0xFF);
        // A ping is answered with I_PING_ACK carrying "0".
        MyMessage parent = node.Receive();
        node.Send(4, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF);
        MyMessage time = node.Receive();
        // A frame with protocol version 1 gets no answer, as the last assertion checks.
        node.Send(4, Command.C_INTERNAL, (byte)Internal.I_TIME, 0xFF, version: 1);

        Assert.Equal((byte)Command.C_SET, value.Msg.Header.Command);
        Assert.Equal((byte)DataType.V_LIGHT, value.Msg.Header.Type);
        Assert.Equal(4, value.Msg.Header.Destination);
        Assert.Equal("1", value.getMessageString());
        Assert.Equal((byte)Internal.I_PING_ACK, parent.Msg.Header.Type);
        Assert.Equal("0", parent.getMessageString());
        Assert.Equal((byte)Internal.I_TIME, time.Msg.Header.Type);
        Assert.InRange(long.Parse(time.getMessageString()), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);
        Assert.Null(node.Receive(500));
    }

    [Fact]
    public void ACommandGoesAlongTheLearntRouteAndNowhereWithoutOne()
    {
        TestHost.AddModule("MySensors", "N5S0", Types.DRCMR102, "Sensor.DigitalValue");
        TestHost.AddModule("MySensors", "N9S0", Types.DRCMR102, "Sensor.DigitalValue");
        // The frame from node 5 teaches its route. Node 9 has sent nothing, so it has no route.
        node.Send(5, Command.C_SET, (byte)DataType.V_LIGHT, 0, "0");
        Assert.True(TestHost.WaitFor(() => TestHost.Value("MySensors", "N5S0", "Sensor.DigitalValue") == "0"));

        host.Command("set MySensors 5S0 Sensor.DigitalValue 1");
        host.Command("set MySensors N5S0 Sensor.DigitalValue 1");
        MyMessage command = node.Receive();
        string printed = TestHost.Capture(() =>
        {
            // A command for node 9 logs "Route node not found" and sends nothing on the radio.
            host.Command("set MySensors N9S0 Sensor.DigitalValue 1");
            Thread.Sleep(300);
        });

        Assert.Equal((byte)Command.C_SET, command.Msg.Header.Command);
        Assert.Equal((byte)DataType.V_LIGHT, command.Msg.Header.Type);
        Assert.Equal(5, command.Msg.Header.Destination);
        Assert.Equal("1", command.getMessageString());
        Assert.Contains("Route node not found", printed);
        Assert.Null(node.Receive(500));
    }

    [Fact]
    public void RemoveModuleRemovesOnlyThisDriversModule()
    {
        // The same address exists in both domains. Only the MySensors module is removed, and a
        // second removal answers "0".
        TestHost.AddModule("MySensors", "N7S0", Types.DRCMR102);
        TestHost.AddModule("Esp8266", "N7S0", Types.relay);

        Assert.Equal("1", host.Type("MySensors RemoveModule N7S0"));
        Assert.Equal("0", host.Type("MySensors RemoveModule N7S0"));
        Assert.Single(Modules.Instance.ModuleList, m => m.Address == "N7S0");
    }
}
