/*
 * Runs a gateway for a radio sensor network on the RF24 base class. connect configures the radio
 * and starts a worker thread, disconnect stops it, and the public Get/Set methods read or change
 * settings that SaveConfig writes to an XML file. The worker loop alternates between two jobs:
 * process, which reads one incoming frame, answers parent, time and id requests itself and passes
 * presentations, set values and battery levels to messageReceived; and the send queue filled by
 * addToSendQueue. messageReceived turns a frame into DriverPropertyChangedEvent data addressed as
 * "N<node>S<sensor>", while send maps a property name back to a data type and hands the frame to
 * sendRoute, which picks the next hop from the child route table. Nothing is received or sent
 * until connect has succeeded, and a change to channel, rate, power or address reaches the radio
 * only through a disconnect and connect.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using SystemLogger;
using GenericDriver;

namespace MySensorsDriver
{
    /// <summary>
    /// One instance drives one radio through its RF24 base, with at most one worker thread alive at
    /// a time: connect returns early while running, and disconnect clears the thread reference
    /// before the next start.
    /// </summary>
    public class MySensors : RF24, DriverInterface
    {
        /// <summary>
        /// Pipe indexes passed to openReadingPipe. Pipes 0 and 1 both listen on BaseRadioId, and
        /// pipe 2 listens on BaseRadioId plus the broadcast address.
        /// </summary>
        private const Byte WRITE_PIPE = 0x00;
        private const Byte CURRENT_NODE_PIPE = 0x01;
        private const Byte BROADCAST_PIPE = 0x02;
        /// <summary>
        /// Node ids are added to BaseRadioId to form radio addresses, so id 0 gives the gateway the
        /// base address itself and id 255 gives the broadcast address base + 0xFF.
        /// </summary>
        private const Byte GATEWAY_ADDRESS = 0x00;
        private const Byte BROADCAST_ADDRESS = 0xFF;
        /// <summary>
        /// Upper bound that SetChannel clamps to: a parsed value of 200 becomes 127.
        /// </summary>
        private const Byte MAX_CHANNEL = 127;
        private const Byte AUTO = 0xFF;
        /// <summary>
        /// Byte 255 has several roles here. It is the sensor id meaning the node itself rather than
        /// one of its sensors, the empty entry in the child route table, the unknown parent in
        /// begin, and the id getNewNodeId returns when no id is free or inclusion is closed.
        /// </summary>
        private const Byte NODE_SENSOR_ID = 0xFF;
        /// <summary>
        /// The settings file lives at &lt;base directory&gt;/config/MysensorsConfig.xml, and
        /// SaveConfig and LoadConfig build that path the same way. The config folder must already
        /// exist for a save to succeed.
        /// </summary>
        private const String MYSENSOR_CONFIG_FILE = "MysensorsConfig.xml";
        private const String CONFIG = "config";
        /// <summary>
        /// Header command bytes are kept as Byte constants so frame fields, which are plain bytes,
        /// compare directly without casts.
        /// </summary>
        private const Byte PRESENTATION = (Byte)MyMessage.CommandType.C_PRESENTATION;
        private const Byte SET_VARIABLE_VALUE = (Byte)MyMessage.CommandType.C_SET;
        private const Byte REQ = (Byte)MyMessage.CommandType.C_REQ;
        private const Byte INTERNAL = (Byte)MyMessage.CommandType.C_INTERNAL;
        /// <summary>
        /// Internal message types. The parent search pair is the enum's I_PING and I_PING_ACK
        /// values under the names process uses.
        /// </summary>
        private const Byte I_BATTERY_LEVEL = (Byte)MyMessage.InternalType.I_BATTERY_LEVEL;
        private const Byte I_TIME = (Byte)MyMessage.InternalType.I_TIME;
        private const Byte I_ID_REQUEST = (Byte)MyMessage.InternalType.I_ID_REQUEST;
        private const Byte I_ID_RESPONSE = (Byte)MyMessage.InternalType.I_ID_RESPONSE;
        private const Byte I_FIND_PARENT = (Byte)MyMessage.InternalType.I_PING;
        private const Byte I_FIND_PARENT_RESPONSE = (Byte)MyMessage.InternalType.I_PING_ACK;
        
        /// <summary>
        /// Everything persisted to the XML file: channel, data rate, power level, debug flag, base
        /// address and the 256-entry child route table. LoadConfig swaps in a whole new instance.
        /// </summary>
        private MySensorsSettings _settings;
        private NodeConfig nc;

        /// <summary>
        /// Thread running workerThread. connect creates it and disconnect sets it back to null.
        /// </summary>
        private Thread _workerTask;
        /// <summary>
        /// Loop flag for the worker. connect sets it before starting the thread, because the thread
        /// exits at once if it reads false; disconnect clears it to end the loop.
        /// </summary>
        private Boolean _isRunning;
        /// <summary>
        /// FIFO of outgoing property changes. Every change to it happens under a lock on the list
        /// itself, and the worker repeats its Count check inside that lock before removing an item.
        /// </summary>
        private List<DriverPropertyChangedData> _queueSend;
        /// <summary>
        /// Set when a value is queued so the worker's wait ends early, and reset under the queue
        /// lock each time an item is taken out.
        /// </summary>
        private ManualResetEvent _sendWaitHandle;
        /// <summary>
        /// Set by disconnect to wake the worker from its wait. connect resets it, since a handle
        /// left set would make every WaitAny in a new worker return at once.
        /// </summary>
        private ManualResetEvent _stopWaitHandle;
        /// <summary>
        /// Both handles for WaitAny. Which one fired is not checked, because the loop re-reads
        /// _isRunning and the queue itself.
        /// </summary>
        private WaitHandle[] _waitHandles;
        /// <summary>
        /// Single receive buffer for process. Replies to parent, time, id and value requests are
        /// built into this same object, so the received header is overwritten once a reply is
        /// built.
        /// </summary>
        private MyMessage msg;
        /// <summary>
        /// True only while AddNode's 30-second window is open; begin also clears it. While it is
        /// false, id requests get no answer and unknown nodes cannot add new modules by presenting
        /// sensors.
        /// </summary>
        private Boolean inclusionMode { get; set; }
        /// <summary>
        /// Addresses of modules created during the current inclusion window. The worker adds to it
        /// while AddNode's thread clears it and later reads it.
        /// </summary>
        private LockedList<String> _newNodes;

        /// <summary>
        /// Raised from messageReceived, which runs on the worker thread. Handlers therefore run
        /// there too and delay radio polling while they work.
        /// </summary>
        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        /// <summary>
        /// Sets defaults only. No file is read here, so LoadConfig must be called to use stored
        /// settings.
        /// </summary>
        public MySensors() : base()
        {
            nc = new NodeConfig();
            _settings = new MySensorsSettings();
            msg = new MyMessage();
            _queueSend = new List<DriverPropertyChangedData>();
            _sendWaitHandle = new ManualResetEvent(false);
            _stopWaitHandle = new ManualResetEvent(false);
            _waitHandles = new WaitHandle[] { _sendWaitHandle, _stopWaitHandle };
            _settings.Channel = 100;
            _settings.DataRate = rf24_datarate_e.RF24_1MBPS;
            _settings.PowerAmplifierLevel = rf24_pa_dbm_e.RF24_PA_MAX;
            _settings.DebugMode = true;
            // Gateway address is the base plus gateway id 0. The radio address of node n is this
            // value plus n; for example, node 5 is reached at BaseRadioId + 5.
            _settings.BaseRadioId = 0xA8A8E1FC00 + GATEWAY_ADDRESS;
            // One entry per possible byte node id, so any sender byte indexes it in range. A 255
            // in every slot means no route is known yet.
            _settings.ChildNodeTable = new Byte[256];
            for (Int32 i = 0; i < 256; i++) { _settings.ChildNodeTable[i] = NODE_SENSOR_ID; }
            inclusionMode = false;
            _newNodes = new LockedList<String>();
        }

        /// <summary>
        /// Tags log entries, module records and event data. The module list also holds modules of
        /// other drivers, and every lookup here filters on this string.
        /// </summary>
        public override String Domain { get { return "MySensors"; } }

        #region Properties

        /// <summary>
        /// Debug mode travels as "1" or "0". When it is on, every received and sent frame is
        /// logged.
        /// </summary>
        public String GetDebugMode()
        {
            return _settings.DebugMode ? "1" : "0";
        }

        /// <summary>
        /// Any string other than "1", including null, turns debug mode off. The new flag is saved
        /// and echoed back.
        /// </summary>
        public String SetDebugMode(String mode)
        {
            _settings.DebugMode = mode == "1";

            SaveConfig();

            return _settings.DebugMode ? "1" : "0";
        }

        /// <summary>
        /// Reports connected regardless of radio state; only connect checks whether the radio
        /// answers.
        /// </summary>
        public Boolean IsDeviceConnected()
        {
            return true;
        }

        /// <summary>
        /// Formats the address as at least ten hex digits with a 0x prefix; for example, a value of
        /// 0x1F gives "0x000000001F".
        /// </summary>
        public String GetBaseRadioId()
        {
            return "0x" + _settings.BaseRadioId.ToString("X10");
        }

        /// <summary>
        /// Accepts hex with or without a 0x or 0X prefix, so "0x1F" and "1F" both store 31. A
        /// string that does not parse leaves the address and the file untouched. The returned text
        /// shows the address in effect, so the caller can tell whether the change took.
        /// </summary>
        public String SetBaseRadioId(String baseRadioId)
        {
            Int64 val = 0L;

            // The Length > 2 test keeps a bare "0x" from being cut to an empty string; it then
            // fails the parse instead.
            if (baseRadioId.Length > 2 && baseRadioId.Substring(0, 2).ToLower() == "0x") { baseRadioId = baseRadioId.Substring(2, baseRadioId.Length - 2); }

            // HexNumber accepts hex digits with surrounding white space but no sign or prefix,
            // which is why the prefix is cut off first.
            Boolean success = Int64.TryParse(baseRadioId, NumberStyles.HexNumber, new CultureInfo("en-US"), out val);

            if (success)
            {
                _settings.BaseRadioId = val;

                SaveConfig();

                //change the pipe address
                if (_isRunning)
                {
                    // begin opens the pipes from BaseRadioId, so only a restart moves a running
                    // radio to the new address. A stopped driver picks the address up at its next
                    // connect.
                    disconnect();
                    connect();
                }
            }

            return "0x" + _settings.BaseRadioId.ToString("X10");
        }

        /// <summary>
        /// Data rate as the integer value of the enum.
        /// </summary>
        public String GetDataRate()
        {
            return ((Int32)_settings.DataRate).ToString();
        }

        /// <summary>
        /// A non-numeric or null string makes Int32.Parse throw, and the empty catch then skips
        /// both saving and restarting, so the old rate is returned. On success a running radio is
        /// restarted so setupRadio applies the rate.
        /// </summary>
        public String SetDataRate(String dataRate)
        {
            try
            {
                _settings.DataRate = (rf24_datarate_e)Int32.Parse(dataRate);

                SaveConfig();

                if (_isRunning)
                {
                    disconnect();
                    connect();
                }
            }
            catch { }

            return ((Int32)_settings.DataRate).ToString();
        }

        public String GetPowerAmplifierLevel()
        {
            return ((Int32)_settings.PowerAmplifierLevel).ToString();
        }

        /// <summary>
        /// Same pattern as SetDataRate: parse, save, restart if running, and return the level now
        /// stored. Input that does not parse leaves the stored level as it was.
        /// </summary>
        public String SetPowerAmplifierLevel(String paLevel)
        {
            try
            {
                _settings.PowerAmplifierLevel = (rf24_pa_dbm_e)Int32.Parse(paLevel);

                SaveConfig();

                if (_isRunning)
                {
                    disconnect();
                    connect();
                }
            }
            catch { }

            return ((Int32)_settings.PowerAmplifierLevel).ToString();
        }

        /// <summary>
        /// Enabled means the worker thread is running; this state is not read from the settings
        /// file.
        /// </summary>
        public String GetIsEnabled()
        {
            return _isRunning ? "1" : "0";
        }

        /// <summary>
        /// "1" starts the radio and the worker, and any other value stops them. The return value
        /// reports the resulting state, so "0" after asking for "1" means the radio check in
        /// setupRadio failed.
        /// </summary>
        public String SetIsEnabled(String value)
        {
            String str;
            if (value == "1")
            {
                // connect fails only when the radio does not answer.
                Boolean conn = connect();
                str = conn ? "1" : "0";
            }
            else
            {
                disconnect();
                str = "0";
            }

            SaveConfig();

            return str;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The Synchronized attribute locks this instance for the call, so saves from the worker
        /// (route changes) and from setters on other threads cannot write the file at the same
        /// time. The old file is deleted, then the whole settings object is written as indented
        /// XML. Any error is logged and reported as false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean SaveConfig()
        {
            Boolean result = false;

            try
            {
                String path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, MYSENSOR_CONFIG_FILE);

                if (File.Exists(path)) { File.Delete(path); }

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlSerializer serWriter = new XmlSerializer(_settings.GetType());
                XmlWriter writer = XmlWriter.Create(path, settings);
                serWriter.Serialize(writer, _settings);

                // Close flushes the buffered XML to the file; until then the written document may
                // still sit in memory.
                writer.Close();

                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = ex.Message + "\n" + ex.StackTrace });
            }

            return result;
        }

        /// <summary>
        /// Reads the settings file and replaces _settings with it. A missing file or unreadable XML
        /// is logged and the current settings stay. Loading while the radio runs changes only the
        /// in-memory values; channel, rate, power and address reach the radio at the next connect.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                XmlSerializer serRead = new XmlSerializer(typeof(MySensorsSettings));

                StreamReader streamReader = new StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, MYSENSOR_CONFIG_FILE));

                try
                {
                    // A malformed document is logged by the outer handler, and the settings from
                    // before the call are kept.
                    _settings = (MySensorsSettings)serRead.Deserialize(streamReader);

                    // A file written without a route table deserializes with a null array. It is
                    // refilled with 255, meaning no routes, so route lookups have 256 slots to
                    // index.
                    if (_settings.ChildNodeTable == null)
                    {
                        _settings.ChildNodeTable = new Byte[256];

                        for (Int32 i = 0; i < 256; i++) { _settings.ChildNodeTable[i] = NODE_SENSOR_ID; }
                    } 
                }
                finally
                {
                    // Closing in finally releases the file even when deserialization throws,
                    // before the outer handler logs the error.
                    streamReader.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = ex.Message + "\n" + ex.StackTrace });
            }
        }

        /// <summary>
        /// Parses a decimal byte and clamps it to MAX_CHANNEL: "42" stores 42 and "200" stores 127.
        /// "300" or "abc" fail the byte parse, leave the channel unchanged and return an empty
        /// string. The settings are saved in either case, and a running radio is restarted so
        /// setupRadio applies the new channel.
        /// </summary>
        public String SetChannel(String channel)
        {
            String str = "";
            Byte value = _settings.Channel;
            if (Byte.TryParse(channel, out value))
            {
                _settings.Channel = value;

                _settings.Channel = Math.Min(_settings.Channel, MAX_CHANNEL);

                if (_isRunning)
                {
                    disconnect();
                    connect();
                }

                str = _settings.Channel.ToString();
            }

            SaveConfig();

            return str;
        }

        public String GetChannel()
        {
            return _settings.Channel.ToString();
        }

        /// <summary>
        /// Opens a 30-second inclusion window and blocks the calling thread for all of it.
        /// Meanwhile the worker thread answers id requests and turns presentations from unknown
        /// nodes into new modules, recording their addresses. Returns those addresses joined by ",
        /// ", such as "N3S0, N3S1", or an empty string when none arrived.
        /// </summary>
        public String AddNode()
        {
            String res = "";

            // Clearing first limits the result to this window's modules.
            _newNodes.Clear();

            inclusionMode = true;

            Thread.Sleep(30000);

            // Once this is false, later id requests are ignored and presentations from unknown
            // nodes are logged as invalid.
            inclusionMode = false;

            foreach (String str in _newNodes)
            {
                res += str + ", ";
            }

            // Drops the trailing ", " that the loop left after the last address.
            if (res.Length > 2) { res = res.Substring(0, res.Length - 2); }

            //save configurations
            Modules.Instance.SaveModules();

            return res;
        }

        /// <summary>
        /// Removes the first module of this driver whose address matches exactly, such as "N3S1",
        /// and returns "1", or "0" if none matched. The module list is saved either way, and the
        /// child route table entry for that node stays as it was.
        /// </summary>
        public String RemoveModule(String address)
        {
            String result = "0";

            //remove module from list
            Module module = Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);

            if (module != null)
            {
                Modules.Instance.ModuleList.Remove(module);

                result = "1";
            }

            Modules.Instance.SaveModules();

            return result;
        }
        #endregion

        #region Worker Thread
        /// <summary>
        /// Starts the radio and the worker. Returns true at once if already running. Returns false
        /// if begin finds no radio, in which case no thread is started and _isRunning stays false.
        /// </summary>
        private Boolean connect()
        {
            if (_isRunning) { return true; }

            if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "MySensors Connect" }); }

            // Clears a stop signal left by an earlier disconnect, so the new worker's waits run
            // their full timeout.
            _stopWaitHandle.Reset();

            if (!begin(_settings.PowerAmplifierLevel, _settings.Channel, _settings.DataRate)) { return false; }

            _isRunning = true;

            // Values queued while the driver was stopped are discarded here, so they are never
            // sent after a restart.
            lock (_queueSend) { _queueSend.Clear(); }

            // _isRunning is already true at this point, because the new thread's loop checks it
            // first and would exit at once otherwise.
            _workerTask = new Thread(workerThread);
            _workerTask.Start();

            return _isRunning;
        }

        /// <summary>
        /// Stops the worker by clearing the loop flag, waking the thread from its wait and giving
        /// it time to finish. The radio settings are not reset here.
        /// </summary>
        private void disconnect()
        {
            if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "MySensors Disconnect" }); }

            _isRunning = false;
            _stopWaitHandle.Set();

            try
            {
                // Waits up to 20 × 50 ms = 1 s for the thread to end. A thread busy longer, for
                // example in the parent-search delay of up to 2 s, is aborted.
                for (Int32 i = 0; _workerTask != null && i < 20 && _workerTask.IsAlive; i++) { Thread.Sleep(50); }

                // With no thread at all, this IsAlive access throws and the empty catch absorbs
                // it, so disconnect also runs through while stopped.
                if (_workerTask.IsAlive) { _workerTask.Abort(); }
            }
            catch { }

            // Cleared so the next connect creates a new thread.
            _workerTask = null;
        }

        /// <summary>
        /// Worker loop: read incoming frames, then send every queued value, then wait up to 10 ms
        /// or until a value is queued or a stop is signalled. It ends when _isRunning turns false.
        /// </summary>
        private void workerThread()
        {
            // Invariant culture for this thread, so numbers formatted on it do not depend on the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            DriverPropertyChangedData sendVal = null;

            while (_isRunning)
            {
                // process returns true only after answering an id request, so this inner loop
                // usually handles one frame and falls through. Further frames wait for the next
                // pass.
                while (_isRunning)
                {
                    if (process()) { Thread.Sleep(5); }
                    else { break; }
                }

                // Count is read without the lock only to decide whether to loop; the lock below
                // checks it again before removing.
                while (_queueSend.Count > 0)
                {
                    //get the data to send
                    sendVal = null;

                    lock (_queueSend)
                    {
                        if (_queueSend.Count > 0)
                        {
                            // Items go out in the order they were queued.
                            sendVal = _queueSend[0];
                            _queueSend.RemoveAt(0);
                        }

                        // The reset happens under the same lock that addToSendQueue uses for Add
                        // and Set, so a value queued after this point sets the handle again and
                        // the wait cannot miss it.
                        _sendWaitHandle.Reset();
                    }

                    if (sendVal != null)
                    {
                        if (_settings.DebugMode) Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Send address:" + sendVal.Address + ", property:" + sendVal.Property + ", value:" + sendVal.Value });

                        // The send happens outside the lock, so producers are not blocked while
                        // the radio transmits. An ack is requested for every queued value.
                        send(sendVal, true);
                    }
                }

                // The returned index is ignored. The 10 ms timeout bounds how long a new incoming
                // frame waits before the next poll.
                WaitHandle.WaitAny(_waitHandles, 10);
            }
        }

        /// <summary>
        /// Picks the data type for an outgoing value from the module's device type and the property
        /// name; for example, a DRCMR402 module with "Sensor.AnalogValue" gives V_DIMMER. When the
        /// address does not parse, no module matches, or the pair is not listed, the result stays
        /// V_LIGHT.
        /// </summary>
        private MyMessage.DataType getDataTypeFromProperty(DriverPropertyChangedData sendVal)
        {
            MyMessage.DataType type = MyMessage.DataType.V_LIGHT;

            // getSensor's node and sensor ids give the exact module lookup, and a null sensor
            // skips it.
            Sensor sensor = getSensor(sendVal.Address);

            Module module = sensor != null ? getModule(sensor.NodeId, sensor.SensorId) : null;

            if (module != null)
            {
                switch (module.DeviceType)
                {
                    case Module.DeviceTypes.DRCMR102://relay -> V_LIGHT
                        if (sendVal.Property == "Sensor.DigitalValue") { type = MyMessage.DataType.V_LIGHT; }
                        break;

                    case Module.DeviceTypes.DRCMR402://dimmer -> V_DIMMER
                        if (sendVal.Property == "Sensor.AnalogValue") { type = MyMessage.DataType.V_DIMMER; }
                        break;

                    case Module.DeviceTypes.DRCMS303:
                        if (sendVal.Property == "Sensor.Temperature") { type = MyMessage.DataType.V_TEMP; } /*value node_temp*/
                        break;

                    case Module.DeviceTypes.DRCMS304:
                        if (sendVal.Property == "Sensor.Humidity") { type = MyMessage.DataType.V_HUM; } /*hum node_hum*/
                        break;

                    case Module.DeviceTypes.DRCMS501:
                        if (sendVal.Property == "Sensor.DigitalValue") { type = MyMessage.DataType.V_LIGHT; } /*in dig_in*/
                        if (sendVal.Property == "Sensor.DimmerLevel") { type = MyMessage.DataType.V_DIMMER; } /*input analog_val*/
                        break;

                    case Module.DeviceTypes.DRCMSCover:
                        if (sendVal.Property == "Sensor.Up") { type = MyMessage.DataType.V_UP; } /*in up_rec*/
                        if (sendVal.Property == "Sensor.Stop") { type = MyMessage.DataType.V_STOP; } /*in stop_rec*/
                        if (sendVal.Property == "Sensor.Down") { type = MyMessage.DataType.V_DOWN; } /*input down_rec*/
                        if (sendVal.Property == "Sensor.CoverLevel") { type = MyMessage.DataType.V_DIMMER; } /*input cov_set*/
                        break;
                }
            }

            return type;
        }

        /// <summary>
        /// Reverse of getDataTypeFromProperty for the same pairs; for example, a DRCMS501 with
        /// V_DIMMER gives "Sensor.DimmerLevel". Unlisted pairs give String.Empty, which the request
        /// handler in process logs as an invalid data type.
        /// </summary>
        private String getModuleParameterFromDataType(Module.DeviceTypes deviceType, MyMessage.DataType dataType)
        {
            String result = String.Empty;

            switch (deviceType)
            {
                case Module.DeviceTypes.DRCMR102://relay
                    if (dataType == MyMessage.DataType.V_LIGHT) { result = "Sensor.DigitalValue"; } /*state (digital output)*/
                    break;

                case Module.DeviceTypes.DRCMR402://dimmer
                    if (dataType == MyMessage.DataType.V_DIMMER) { result = "Sensor.AnalogValue"; } /*value node_intvect*/
                    break;

                case Module.DeviceTypes.DRCMS303:
                    if (dataType == MyMessage.DataType.V_TEMP) { result = "Sensor.Temperature"; } /*value node_temp*/
                    break;

                case Module.DeviceTypes.DRCMS304:
                    if (dataType == MyMessage.DataType.V_HUM) { result = "Sensor.Humidity"; } /*hum node_hum*/
                    break;

                case Module.DeviceTypes.DRCMS501:
                    if (dataType == MyMessage.DataType.V_LIGHT) { result = "Sensor.DigitalValue"; } /*in dig_in*/
                    if (dataType == MyMessage.DataType.V_DIMMER) { result = "Sensor.DimmerLevel"; } /*input analog_val*/
                    break;

                case Module.DeviceTypes.DRCMSCover:
                    if (dataType == MyMessage.DataType.V_UP) { result = "Sensor.Up"; } /*in up_rec*/
                    if (dataType == MyMessage.DataType.V_STOP) { result = "Sensor.Stop"; } /*in stop_rec*/
                    if (dataType == MyMessage.DataType.V_DOWN) { result = "Sensor.Down"; } /*input down_rec*/
                    if (dataType == MyMessage.DataType.V_DIMMER) { result = "Sensor.CoverLevel"; } /*input cov_set*/
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds a new MyMessage rather than reusing msg, so a send from the worker does not
        /// overwrite the receive buffer. Returns false without sending when the address does not
        /// parse; otherwise it returns whatever sendRoute returns.
        /// </summary>
        private Boolean send(DriverPropertyChangedData sendVal, Boolean enableAck)
        {
            Boolean result = false;

            MyMessage message = new MyMessage();

            message.Msg.header.Type = (Byte)getDataTypeFromProperty(sendVal);

            message.Set(sendVal.Value);

            Sensor sensor = getSensor(sendVal.Address);

            if (sensor != null)
            {
                message.Msg.header.Destination = sensor.NodeId;
                message.Msg.header.Sensor = sensor.SensorId;
                // Sender is the gateway's own id, which begin sets to 0.
                message.Msg.header.Sender = nc.NodeId;
                // Outgoing queued values are sent as set commands.
                message.Msg.header.Command = SET_VARIABLE_VALUE;
                message.Msg.header.RequestAck = (enableAck ? (Byte)1 : (Byte)0);
                message.Msg.header.Ack = 0;

                result = sendRoute(message);
            }

            return result;
        }

        /// <summary>
        /// Sends a frame toward its destination through the next hop stored in the route table. The
        /// hop must be a node id from 1 to 254 and the destination must not be the gateway. An
        /// unknown route (255) or one pointing at the gateway (0) is logged as an error and returns
        /// false. For example, node 12 last heard via node 3 has table[12] = 3, so the frame is
        /// written to BaseRadioId + 3.
        /// </summary>
        private Boolean sendRoute(MyMessage message)
        {
            Boolean result = false;

            Byte destination = message.Msg.Header.Destination;

            Byte route = getChildRoute(destination);

            if (route > GATEWAY_ADDRESS && route < NODE_SENSOR_ID && destination != GATEWAY_ADDRESS) { result = sendWrite(route, message, false); }
            else { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Error sendRoute. Route node not found" }); }

            return result;
        }

        /// <summary>
        /// Parses an "N&lt;node&gt;S&lt;sensor&gt;" address. For "N12S3", S is at index 3, so the
        /// node text is Substring(1, 2) = "12" and the sensor text is Substring(4, 1) = "3". The
        /// node part is read from index 1, so the address must start with N. A part that is not a
        /// number from 0 to 255 becomes 0, since TryParse sets its output to 0 on failure. Returns
        /// null when either letter is missing.
        /// </summary>
        private Sensor getSensor(String address)
        {
            Sensor result = null;

            Int32 n = address.IndexOf("N"), s = address.IndexOf("S");

            if (n != -1 && s != -1)
            {
                String nId = address.Substring(1, s - 1);
                String sId = address.Substring(s + 1, address.Length - s - 1);
                Byte node = 0, sensor = 0;
                Byte.TryParse(nId, out node);
                Byte.TryParse(sId, out sensor);
                result = new Sensor() { NodeId = node, SensorId = sensor };
            }

            return result;
        }
        #endregion

        #region RF24 Mysensors communication

        /// <summary>
        /// Resets the gateway's own identity, closes inclusion mode, configures the radio and opens
        /// the gateway's receive pipes. Returns false when setupRadio finds no radio, and the pipes
        /// are then left unopened.
        /// </summary>
        private Boolean begin(rf24_pa_dbm_e paLevel, Byte channel, rf24_datarate_e dataRate)
        {
            // The gateway is node 0 at distance 0, and 255 marks its parent as unknown. The
            // distance is what parent-search replies report.
            nc.NodeId = GATEWAY_ADDRESS;
            nc.Distance = 0;
            nc.ParentNodeId = NODE_SENSOR_ID;

            inclusionMode = false;

            if (!setupRadio(paLevel, channel, dataRate)) { return false; }

            // Both pipes listen on the base address, which is the gateway's own address since its
            // id is 0. The broadcast pipe was already opened in setupRadio.
            openReadingPipe(WRITE_PIPE, _settings.BaseRadioId);
            openReadingPipe(CURRENT_NODE_PIPE, _settings.BaseRadioId);

            // Listening starts only after the pipes are opened. sendWrite stops and restarts it
            // around every transmit.
            startListening();

            if (_settings.DebugMode) Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Mysensors Start driver." });

            return true;
        }

        /// <summary>
        /// Initialises the radio and applies all link settings. isPVariant serves as a presence
        /// check: a radio that does not report it fails setup, and the debug log suggests checking
        /// the wiring.
        /// </summary>
        private Boolean setupRadio(rf24_pa_dbm_e paLevel, Byte channel, rf24_datarate_e dataRate)
        {
            this.Begin();

            if (!isPVariant())
            {
                if (_settings.DebugMode) Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Check wires." });

                return false;
            }

            // Auto-ack is turned on for every pipe and then off for the broadcast pipe alone, so
            // frames arriving on the broadcast pipe are not acknowledged.
            setAutoAck(true);
            setAutoAck(BROADCAST_PIPE, false);
            // Ack payloads and dynamic payloads are both turned on. process relies on dynamic
            // payloads to learn each frame's length.
            enableAckPayload();
            setChannel(channel);
            setPALevel(paLevel);
            setDataRate(dataRate);
            // 5 is the retry delay setting and 15 the retry count passed to the radio for
            // unacknowledged writes.
            setRetries(5, 15);
            setCRCLength(rf24_crclength_e.RF24_CRC_16);
            enableDynamicPayloads();
            // Broadcast pipe on base + 255, the broadcast address.
            openReadingPipe(BROADCAST_PIPE, _settings.BaseRadioId + BROADCAST_ADDRESS);
            printDetails();

            return true;
        }

        /// <summary>
        /// Reads at most one frame per call and acts on it. Returns true only after answering an id
        /// request in inclusion mode, which tells the worker to poll again at once; every other
        /// path returns false.
        /// </summary>
        private Boolean process()
        {
            //get the data from the buffer if there is data
            Byte pipeNum = 0;
            // A pipe number above 6 is treated the same as no data, so nothing is read.
            Boolean dataAvailable = available(ref pipeNum);

            //check if there is something in the buffer
            if (!dataAvailable || pipeNum > 6) { return false; }

            // The frame length comes from the radio's dynamic payload size, so read copies just
            // the received bytes into the shared buffer before the header is parsed from it.
            Byte dynamicPayloadSize = getDynamicPayloadSize();

            read(msg.Bytemsg, dynamicPayloadSize);

            msg.ByteArrayToMessage();

            // The debug line shows sender-last-destination, then sensor, command, type, payload
            // type, length and the payload as text.
            if (_settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry()
                {
                    Domain = Domain,
                    Level = Logger.LogLevel.DEBUG,
                    Description = "Read: " + msg.Msg.Header.Sender + "-" + msg.Msg.Header.Last + "-" + msg.Msg.Header.Destination + " s=" + msg.Msg.Header.Sensor + ",c=" + msg.Msg.Header.Command + ",t=" + msg.Msg.Header.Type + ",pt=" + msg.Msg.Header.PayloadType + ",l=" + msg.Msg.Header.Length + ":" + msg.getMessageString()
                });
            }

            #region Message Received Logic
            // Frames of another protocol version are dropped before any other field is used.
            if (msg.Msg.Header.Version != MyMessage.PROTOCOL_VERSION)
            {
                if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Version mismatch" }); }

                return false;
            }

            // Header fields are copied to locals because the reply branches rebuild msg in place,
            // which overwrites them.
            Byte command = msg.Msg.Header.Command;
            Byte type = msg.Msg.Header.Type;
            Byte sender = msg.Msg.Header.Sender;
            Byte last = msg.Msg.Header.Last;
            Byte destination = msg.Msg.Header.Destination;
            Byte sensor = msg.Msg.Header.Sensor;

            //check if is from internal node
            if (command == INTERNAL && type == I_FIND_PARENT)
            {
                // Parent search: the requester gets a direct reply carrying the gateway's distance
                // (0). Random.Next(2000) waits 0 to 1999 ms, and the whole worker, including its
                // send queue, waits with it.
                Random rand = new Random();

                Thread.Sleep(rand.Next(2000)); //sleeps a random number of milliseconds so nodes dont all reply at the same time

                // The destination is the requester, and sensor 255 marks a node-level message.
                msg = build(msg, nc.NodeId, sender, NODE_SENSOR_ID, INTERNAL, I_FIND_PARENT_RESPONSE, false);
                msg.Set(nc.Distance);

                sendWrite(sender, msg, true);

                return false;
            }

            if (command == INTERNAL && type == I_TIME)
            {
                // Seconds since the Unix epoch in UTC. Math.Abs keeps a clock set before 1970 from
                // giving a negative number, which Convert.ToUInt32 would reject; the conversion
                // rounds to the nearest second.
                UInt32 currentTime = Convert.ToUInt32(Math.Abs((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds));

                // The reply reuses type I_TIME with the time as payload and is sent only to the
                // requester.
                msg = build(msg, nc.NodeId, sender, NODE_SENSOR_ID, INTERNAL, I_TIME, false).Set(currentTime);

                sendWrite(sender, msg, false);

                return false;
            }

            //check if an id request
            if (command == INTERNAL && type == I_ID_REQUEST)
            {
                if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Requesr for new node Id" }); }

                //inclusion mode is open
                if (inclusionMode)
                {
                    // Lowest node id with no module yet, or 255 when all ids are taken. An id
                    // counts as taken only once a module with it exists, which happens when the
                    // node presents a sensor.
                    Byte newNodeID = getNewNodeId();

                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "New node id:" + newNodeID }); }

                    // The reply goes out even when the id is 255, so the node is told the network
                    // is full.
                    sendWrite(sender, build(msg, nc.NodeId, sender, NODE_SENSOR_ID, INTERNAL, I_ID_RESPONSE, false).Set(newNodeID), true);

                    if (newNodeID == NODE_SENSOR_ID)
                    {
                        if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Sensor network full" }); }
                    }

                    // Returning true makes the worker poll again after 5 ms instead of moving on
                    // to its send queue and wait.
                    return true;
                }
                else
                {
                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Incuson mode disabled" }); }

                    // Outside inclusion mode the request gets no reply at all.
                    return false;
                }
            }

            // Everything below handles only frames addressed to the gateway. Frames for other
            // nodes end here without being forwarded.
            if (destination == nc.NodeId)
            {
                if (command == INTERNAL)
                {
                    if (type == I_BATTERY_LEVEL)
                    {
                        // Any module of the sending node counts, since the battery level belongs
                        // to the node rather than to one sensor.
                        Module module = getModule(sender);

                        // Accepted from a known node when the sensor id is the node-level 255, or
                        // from any sender while inclusion is open.
                        if ((module != null && sensor == NODE_SENSOR_ID) || inclusionMode)
                        {
                            // 'last' is the hop that delivered the frame, so the table maps the
                            // sender to the neighbour to write to. A direct node gives table[n] =
                            // n, and a node behind node 3 gives table[n] = 3. Routes are learned
                            // only from frames the gateway accepts.
                            addChildRoute(sender, last);

                            messageReceived(msg);
                        }
                        else
                        {
                            if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: Batery level, invalid node id. Node:" + msg.Msg.Header.Sender + " ,SensorId:" + msg.Msg.Header.Sensor }); }
                        }
                    }
                }
                else if (command == PRESENTATION)
                {
                    // Presentation of one sensor, accepted for a known module or, during
                    // inclusion, for a new one. Node-level presentations (sensor 255) are ignored
                    // in both cases.
                    Module module = getModule(sender, sensor);

                    if (module != null || inclusionMode)
                    {
                        if (sensor != NODE_SENSOR_ID)
                        {
                            addChildRoute(sender, last);

                            if (_settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Rx: Sensor presentation NodeId:" + sender + ",SensorId:" + sensor + ",type:" + ((MyMessage.SensorType)msg.Msg.Header.Type).ToString() + ",data:" + msg.getMessageString() });
                            }

                            //add module if not exists
                            if (module == null)
                            {
                                // Recorded for AddNode's result; the same address string becomes
                                // the module's address below.
                                _newNodes.Add(getHAAddress(sender, sensor));

                                if (_settings.DebugMode)
                                {
                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Add new module NodeId:" + sender + ",SensorId:" + sensor + ",type:" + ((MyMessage.SensorType)msg.Msg.Header.Type).ToString() + ",data:" + msg.getMessageString() });
                                }

                                // The new module takes its device type and property list from the
                                // presented sensor type. For example, node 4 presenting sensor 1
                                // as S_TEMP gives "N4S1" with DRCMSTemperature and one
                                // "Sensor.Temperature" property, and the module list is saved at
                                // once.
                                Modules.Instance.Add(new Module()
                                {
                                    Domain = Domain,
                                    Address = getHAAddress(sender, sensor),
                                    DeviceType = getDeviceType(type),//default type
                                    Properties = getDeviceParameters(type)
                                });

                                Modules.Instance.SaveModules();
                            }

                            messageReceived(msg);
                        }
                    }
                    else
                    {
                        // An unknown node outside inclusion is logged, except for node-level
                        // presentations.
                        if (sensor != NODE_SENSOR_ID)
                        {
                            if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: invalid node id. Node:" + sender + " ,sensor:" + sensor }); }
                        }
                    }
                }
                else if (command == SET_VARIABLE_VALUE)
                {
                    // Values are taken only from sensors that already have a module. Unknown
                    // senders are logged and dropped, and no route is learned from them.
                    Module module = getModule(sender, sensor);

                    if (module != null)
                    {
                        addChildRoute(sender, last);

                        messageReceived(msg);
                    }
                    else
                    {
                        if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: invalid node id. Node:" + sender + " ,sensor:" + sensor }); }
                    }
                }
                else if (command == REQ)
                {
                    // Request for a stored value: the module's device type and the requested data
                    // type name the property, and its value goes back as a set command to the same
                    // node and sensor. For example, a DRCMR102 at node 3 sensor 1 asking for
                    // V_LIGHT gets the value of "Sensor.DigitalValue".
                    Module module = getModule(sender, sensor);

                    if (module != null)
                    {
                        String par = getModuleParameterFromDataType(module.DeviceType, (MyMessage.DataType)type);

                        if (par != String.Empty)
                        {
                            ModuleParameter p = module.FindProperty(par);

                            if (p != null)
                            {
                                // The reply keeps the requested type and sensor, and the value
                                // comes from the module record.
                                msg = build(msg, nc.NodeId, sender, sensor, SET_VARIABLE_VALUE, type, false).Set(p.Value);

                                sendWrite(sender, msg, false);
                            }
                            else
                            {
                                if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: property not found:" + sender + " ,sensor:" + sensor + ", property:" + par }); }
                            }
				        }
                        else
                        {
                            if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: Invalid data type:" + sender + " ,sensor:" + sensor + ", type:" + type }); }
				        }
                    }
                    else
                    {
                        if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Rx: invalid node id. Node:" + sender + " ,sensor:" + sensor }); }
                    }
                }
            }

            // Returning false sends the worker on to its send queue and wait before the next frame
            // is read.
            return false;
            #endregion

        }

        /// <summary>
        /// Rewrites the header of message in place and returns the shared msg field. Every caller here
        /// passes that same instance, so the result is the message just built.
        /// </summary>
        private MyMessage build(MyMessage message, Byte sender, Byte destination, Byte sensor, Byte command, Byte type, Boolean enableAck)
        {
            message.Msg.header.Sender = sender;
            message.Msg.header.Destination = destination;
            message.Msg.header.Sensor = sensor;
            message.Msg.header.Type = type;
            message.Msg.header.Command = command;
            message.Msg.header.RequestAck = enableAck ? (Byte)1 : (Byte)0;
            message.Msg.header.Ack = 0;

            return msg;
        }

        private Boolean sendWrite(Byte next, MyMessage message, Boolean broadcast)
        {
            // Length is read before the header is changed. The write covers the header plus that
            // many payload bytes, capped at MAX_MESSAGE_LENGTH.
            Byte length = message.Msg.header.Length;
            // Last is set to the gateway id, marking this gateway as the hop the frame came from.
            message.Msg.header.Last = nc.NodeId;
            message.Msg.header.Version = MyMessage.PROTOCOL_VERSION;

            // Listening is stopped for the write and resumed right after it, whatever the write's
            // result, so the gateway goes back to receiving after each send.
            stopListening();

            // 'next' is the immediate hop, not necessarily the final destination. A frame for node
            // 12 routed through node 3 is written to BaseRadioId + 3.
            openWritingPipe(_settings.BaseRadioId + next);

            Boolean sent = write(message.MessageToByteArray(), (Byte)Math.Min(MyMessage.MAX_MESSAGE_LENGTH, MyMessage.HEADER_SIZE + length), broadcast);

            startListening();

            if (_settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry()
                {
                    Domain = Domain,
                    Level = Logger.LogLevel.DEBUG,
                    Description = "Send: " + message.Msg.Header.Sender + "-" + message.Msg.Header.Last + "-" + next + "-" + message.Msg.Header.Destination + "s=" + message.Msg.Header.Sensor + ",c=" + message.Msg.Header.Command + ",t=" + message.Msg.Header.Type + ",pt=" + message.Msg.Header.PayloadType + ",l=" + message.Msg.Header.Length + ",st=" + (sent ? "ok" : "fail") + ":" + message.getMessageString()
                });
            }

            return sent;
        }
        #endregion

        #region MySensors helpers
        /// <summary>
        /// Property list for a new module, chosen by the presented sensor type; no value is set
        /// here. Sensor types not listed give an empty list. These names must match the ones
        /// messageReceived raises and the ones the value mappings use, because all of them are
        /// compared as plain strings.
        /// </summary>
        private List<ModuleParameter> getDeviceParameters(Byte sensorType)
        {
            List<ModuleParameter> result = new List<ModuleParameter>();

            switch ((MyMessage.SensorType)sensorType)
            {
                case MyMessage.SensorType.S_DOOR:
                    result.Add(new ModuleParameter() { Name = "Sensor.DoorWindow" });
                    break;
                case MyMessage.SensorType.S_LIGHT: 
                    result.Add(new ModuleParameter() { Name = "Sensor.DigitalValue" });
                    break;
                case MyMessage.SensorType.S_TEMP:
                    result.Add(new ModuleParameter() { Name = "Sensor.Temperature" });
                    break;
                case MyMessage.SensorType.S_HUM:
                    result.Add(new ModuleParameter() { Name = "Sensor.Humidity" });
                    break;
                case MyMessage.SensorType.S_BARO:
                    result.Add(new ModuleParameter() { Name = "Sensor.Pressure" });
                    result.Add(new ModuleParameter() { Name = "Sensor.Forecast" });
                    break;
                case MyMessage.SensorType.S_LIGHT_LEVEL:
                    result.Add(new ModuleParameter() { Name = "Sensor.LightLevel" });
                    break;
                case MyMessage.SensorType.S_MOTION:
                    result.Add(new ModuleParameter() { Name = "Sensor.Motion" });
                    break;
                // Dimmer sensors get both a level and an on/off property, matching the V_DIMMER
                // and V_LIGHT cases for DRCMS501.
                case MyMessage.SensorType.S_DIMMER:
                    result.Add(new ModuleParameter() { Name = "Sensor.DimmerLevel" });
                    result.Add(new ModuleParameter() { Name = "Sensor.DigitalValue" });
                    break;
                case MyMessage.SensorType.S_COVER:
                    result.Add(new ModuleParameter() { Name = "Sensor.CoverLevel" });
                    result.Add(new ModuleParameter() { Name = "Sensor.Up" });
                    result.Add(new ModuleParameter() { Name = "Sensor.Down" });
                    result.Add(new ModuleParameter() { Name = "Sensor.Stop" });
                    break;
                case MyMessage.SensorType.S_DISTANCE:
                    result.Add(new ModuleParameter() { Name = "Sensor.Distance" });
                    break;
                case MyMessage.SensorType.S_DUST:
                    result.Add(new ModuleParameter() { Name = "Sensor.DustLevel" });
                    break;
                case MyMessage.SensorType.S_POWER:
                    result.Add(new ModuleParameter() { Name = "Sensor.Power" });
                    result.Add(new ModuleParameter() { Name = "Sensor.PowerPerTime" });
                    break;
                case MyMessage.SensorType.S_WATER:
                    result.Add(new ModuleParameter() { Name = "Sensor.WaterFlow" });
                    result.Add(new ModuleParameter() { Name = "Sensor.WaterVolume" });
                    break;
                case MyMessage.SensorType.S_UV:
                    result.Add(new ModuleParameter() { Name = "Sensor.UVIndex" });
                    break;
            }

            return result;
        }

        /// <summary>
        /// Device type for a new module, chosen by the presented sensor type. Unlisted sensor types
        /// give UNKNOWN, which messageReceived accepts for every data type it handles.
        /// </summary>
        private Module.DeviceTypes getDeviceType(Byte sensorType)
        {
            Module.DeviceTypes deviceType = Module.DeviceTypes.UNKNOWN;

            switch ((MyMessage.SensorType)sensorType)
            {
                case MyMessage.SensorType.S_DOOR:
                    deviceType = Module.DeviceTypes.DRCMS502;
                    break;
                case MyMessage.SensorType.S_LIGHT:
                    deviceType = Module.DeviceTypes.DRCMR102;
                    break;
                case MyMessage.SensorType.S_TEMP:
                    deviceType = Module.DeviceTypes.DRCMSTemperature;
                    break;
                case MyMessage.SensorType.S_HUM:
                    deviceType = Module.DeviceTypes.DRCMSHumidity;
                    break;
                case MyMessage.SensorType.S_BARO:
                    deviceType = Module.DeviceTypes.DRCMSPressure;
                    break;
                case MyMessage.SensorType.S_LIGHT_LEVEL:
                    deviceType = Module.DeviceTypes.DRCMSLightLevel;
                    break;
                case MyMessage.SensorType.S_MOTION:
                    deviceType = Module.DeviceTypes.DRCMSMotionSensor;
                    break;
                case MyMessage.SensorType.S_DISTANCE:
                    deviceType = Module.DeviceTypes.DRCMSDistance;
                    break;
                case MyMessage.SensorType.S_DUST:
                    deviceType = Module.DeviceTypes.DRCMSDustLevel;
                    break;
                case MyMessage.SensorType.S_POWER:
                    deviceType = Module.DeviceTypes.DRCMSPower;
                    break;
                case MyMessage.SensorType.S_WATER:
                    deviceType = Module.DeviceTypes.DRCMSWaterFlow;
                    break;
                case MyMessage.SensorType.S_UV:
                    deviceType = Module.DeviceTypes.DRCMSUVIndex;
                    break;
                case MyMessage.SensorType.S_COVER:
                    deviceType = Module.DeviceTypes.DRCMSCover;
                    break;
                // A presented dimmer becomes DRCMS501, the device type whose value mappings cover
                // both V_DIMMER and V_LIGHT.
                case MyMessage.SensorType.S_DIMMER:
                    deviceType = Module.DeviceTypes.DRCMS501;
                    break;
            }

            return deviceType;
        }

        /// <summary>
        /// Finds the lowest node id from 1 to 254 that no module of this driver uses; for example,
        /// modules N1S0, N1S1 and N2S0 give 3. The loop stops at 255, so a full range returns 255,
        /// the same value returned when inclusion is closed. Each candidate scans the whole module
        /// list.
        /// </summary>
        private Byte getNewNodeId()
        {
            if (!inclusionMode) { return NODE_SENSOR_ID; }

            Byte newNodeId = 1;

            while (newNodeId < NODE_SENSOR_ID)
            {
                // Domain is tested first, so the addresses of other drivers' modules are never
                // parsed. This driver's addresses must contain an S for the node part to be cut
                // out and compared as text with the candidate id.
                var module = Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(this.Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(newNodeId.ToString()));

                if (module == null) { break; }

                newNodeId++;
            }

            return newNodeId;
        }

        #endregion

        #region MySensors Messages

        /// <summary>
        /// Turns an accepted set-value or battery frame into DriverPropertyChangedEvent calls;
        /// other commands, such as presentations, raise nothing. With no subscriber the frame is
        /// dropped before any lookup.
        /// </summary>
        private void messageReceived(MyMessage message)
        {
            if (DriverPropertyChangedEvent != null)
            {
                // A value needs an exact module for the sender and sensor. The data type then
                // names the property, which is checked against the device type.
                if (message.Msg.Header.Command == SET_VARIABLE_VALUE)
                {
                    //get module
                    Module module = getModule(message.Msg.Header.Sender, message.Msg.Header.Sensor);

                    if (module != null)
                    {
                       // Each case accepts its listed device types plus UNKNOWN, so modules
                       // created from unrecognised sensor types still report every value. Any
                       // other combination is logged and dropped.
                       switch ((MyMessage.DataType)message.Msg.Header.Type)
                        {
                            case MyMessage.DataType.V_TEMP: /*node_temp*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMS303 || module.DeviceType == Module.DeviceTypes.DRCMSTemperature || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Temperature",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_HUM: /*node_hum*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMS304 || module.DeviceType == Module.DeviceTypes.DRCMSHumidity || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Humidity",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_PRESSURE: /*knx_node_press*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSPressure || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Pressure",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            // V_DIMMER lands on a different property per device: DimmerLevel for
                            // DRCMS501 and UNKNOWN, AnalogValue for DRCMR402, and CoverLevel for
                            // DRCMSCover.
                            case MyMessage.DataType.V_DIMMER: /*node_intvect*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMS501 || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DimmerLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DRCMR402)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.AnalogValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if(module.DeviceType == Module.DeviceTypes.DRCMSCover)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.CoverLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_FORECAST:/*knx_node_bari_forecost*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSPressure || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Forecast",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_LIGHT_LEVEL: /*hal_solar_radiation*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSLightLevel || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.LightLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_DISTANCE: /*knx_node_ourldist*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSDistance || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Distance",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_DUST_LEVEL: /*knx_node_ppart*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSDustLevel || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DustLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_WATT: /*knx_node_power*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSPower || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Power",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_KWH: /*knx_node_consovec*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSPower || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.PowerPerTime",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_FLOW: /*knx_node_flow*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSWaterFlow || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.WaterFlow",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_VOLUME: /*knx_node_consovec*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSWaterFlow || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.WaterVolume",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            case MyMessage.DataType.V_UV: /*knx_node_uvindex*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSUVIndex || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.UVIndex",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                            // Switch-like values are normalised: only the payload text "1" reports
                            // "1", and anything else, such as "0" or "2", reports "0". The V_UP,
                            // V_DOWN and V_STOP cases do the same, while the other cases pass the
                            // text through.
                            case MyMessage.DataType.V_LIGHT: /*node_inswitch*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMR102 || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString() == "1" ? "1" : "0"
                                    });
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DRCMS501)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString() == "1" ? "1" : "0"
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;
                            
                            // V_TRIPPED maps to one of four properties by device type:
                            // DigitalValue, DoorWindow, Leak or Motion, each carrying the payload
                            // text unchanged.
                            case MyMessage.DataType.V_TRIPPED: /*node_input*/
                                if (module.DeviceType == Module.DeviceTypes.D19046 || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DRCMS502)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DoorWindow",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DRCMSLeakDetector)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Leak",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DRCMSMotionSensor)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Motion",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                             case MyMessage.DataType.V_UP: /*node_input*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSCover || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Up",
                                        Value = message.getMessageString() == "1" ? "1" : "0"
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                             case MyMessage.DataType.V_DOWN: /*node_input*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSCover || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Down",
                                        Value = message.getMessageString() == "1" ? "1" : "0"
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;

                             case MyMessage.DataType.V_STOP: /*node_input*/
                                if (module.DeviceType == Module.DeviceTypes.DRCMSCover || module.DeviceType == Module.DeviceTypes.UNKNOWN)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = getHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Stop",
                                        Value = message.getMessageString() == "1" ? "1" : "0"
                                    });
                                }
                                else
                                {
                                    if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                }
                                break;
                        
                            // Data types not handled here are logged with the module's device type
                            // and dropped.
                            default:
                                if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Invalid DataType(" + (MyMessage.DataType)message.Msg.Header.Type + "), DeviceType (" + module.DeviceType + ") combination" }); }
                                break;
                            
                        }
                    }
                    else
                    {
                        if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.ERROR, Description = "Error messageReceived, module not found. Module:" + message.Msg.Header.Sender + " ,SenderId:" + message.Msg.Header.Sensor }); }
                    }
                }
                else if(message.Msg.Header.Command == INTERNAL)
                {
                    // A battery level belongs to the node, so it is raised as "Status.Battery" on
                    // every module of that node. For example, node 7 with modules N7S0 and N7S1
                    // gets two events with the same value.
                    if(message.Msg.Header.Type == I_BATTERY_LEVEL)
                    {
                        foreach (Module m in Modules.Instance.ModuleList)
                        {
                            // Only this driver's addresses that begin with N and contain an S are
                            // split, and the node text between the two letters is compared as a
                            // string with the sender id.
                            if (m.Domain.Equals(Domain) && m.Address.IndexOf("N") == 0)
                            {
                                Int32 s = m.Address.IndexOf("S");

                                if (s != -1)
                                {
                                    String nodeId = m.Address.Substring(1, s - 1);

                                    //Write value
                                    if (nodeId.Equals(message.Msg.Header.Sender.ToString()))
                                    {
                                        DriverPropertyChangedEvent(new DriverPropertyChangedData() { Domain = Domain, Address = m.Address, Property = "Status.Battery", Value = message.getMessageString() });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Queues a value for the worker to send and wakes it. It can be called from any thread,
        /// but values queued while stopped are discarded by the next connect.
        /// </summary>
        public override void addToSendQueue(DriverPropertyChangedData sendVal)
        {
            lock (_queueSend)
            {
                _queueSend.Add(sendVal);
                // Setting the handle inside the lock pairs with the worker's reset under the same
                // lock, so no wake-up is lost.
                _sendWaitHandle.Set();
            }
        }

        #region Children Route Tables
        /// <summary>
        /// Records that childId is reached through the neighbour given as route. The file is
        /// rewritten only when the entry changes, so repeated frames over the same path cause no
        /// disk write; each change does save the whole settings file.
        /// </summary>
        private void addChildRoute(Byte childId, Byte route)
        {
            if (_settings.ChildNodeTable[childId] != route)
            {
                if (_settings.DebugMode) { Logger.Instance.WriteToLog(new LogEntry() { Domain = Domain, Level = Logger.LogLevel.DEBUG, Description = "Update route table, ChildId:" + childId + " -> route:" + route }); }

                _settings.ChildNodeTable[childId] = route;

                //save actual list to file
                SaveConfig();
            }
        }

        /// <summary>
        /// Marks childId as having no known route again, saving only when it had one.
        /// </summary>
        private void removeChildRoute(Byte childId)
        {
            if (_settings.ChildNodeTable[childId] != NODE_SENSOR_ID)
            {
                _settings.ChildNodeTable[childId] = NODE_SENSOR_ID;

                //save actual list to file
                SaveConfig();
            }
        }

        /// <summary>
        /// Next hop for childId, or 255 when none has been learned.
        /// </summary>
        private Byte getChildRoute(Byte childId)
        {
            return _settings.ChildNodeTable[childId];
        }
        #endregion

        #region
        /// <summary>
        /// Address format for this driver; for example, node 12 sensor 3 gives "N12S3". getSensor
        /// and the node-id comparisons parse this form back.
        /// </summary>
        private String getHAAddress(Byte nodeId, Byte sensorId)
        {
            return "N" + nodeId.ToString() + "S" + sensorId.ToString();
        }

        /// <summary>
        /// Exact match on this driver's address for one node and sensor, returning the first match
        /// or null.
        /// </summary>
        private Module getModule(Byte nodeId, Byte sensorId)
        {
            return Modules.Instance.ModuleList.Find(mc=>mc.Domain == Domain && mc.Address == getHAAddress(nodeId, sensorId));
        }

        /// <summary>
        /// Matches any module of the node: the text between N and S must equal the id, so node 1
        /// matches N1S0 and N1S5 but not N12S0. Returns the first match or null. Every module of
        /// this driver must have an S in its address.
        /// </summary>
        private Module getModule(Byte nodeId)
        {
            return Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(nodeId.ToString()));
        }
        #endregion
    }
}
