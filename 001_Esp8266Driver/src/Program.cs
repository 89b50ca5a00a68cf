/*
 * Runs a TCP server for ESP8266 nodes and turns their messages into driver property-change events.
 * Enabling the driver starts a worker thread, which binds a TcpListener on the configured port and
 * hands each accepted socket to a new ClientHandler. It also starts a cleaner thread, which stops
 * clients that report a timeout. Because connect must not return before the worker has tried to
 * bind, the two threads meet on an AutoResetEvent. Incoming messages go through MessageReceived,
 * which checks the data type against the stored module's device type before raising
 * DriverPropertyChangedEvent. Outgoing values pass through addToSendQueue into QueueSend and wake
 * the clients of the target node, and modules are keyed by "N<node>S<sensor>" address strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Esp8266Driver
{
    /// <summary>
    /// Implements both the shared driver base and the driver interface, so the host reaches this
    /// class through the Get/Set string methods, which encode booleans as "1" and "0", and through
    /// DriverPropertyChangedEvent.
    /// </summary>
    public class Esp8266 : GenericDriver.DriverBase, GenericDriver.DriverInterface
    {
        #region property
        // Config
        private const string ESP8266_CONFIG_FILE = "Esp8266.xml";
        /// <summary>
        /// Folder under the application base directory that holds the XML settings file; SaveConfig
        /// and LoadConfig both build the same path from it.
        /// </summary>
        private const string CONFIG = "config";
        /// <summary>
        /// Serves two purposes: it is the ceiling SetPort clamps to, and the sentinel GetNewNodeId
        /// returns when inclusion is off. It is also the exclusive upper bound of that method's id
        /// search.
        /// </summary>
        private const int MAX_PORT = 65535;
        // Variabler
        public Esp8266Settings Settings { get; set; }
        /// <summary>
        /// Only ever assigned false in the shown code, so IsConnected reports false for the
        /// lifetime of the object.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Run flag shared by connect, disconnect, the worker loop and the cleaner loop. Clearing
        /// it is how disconnect asks both threads to finish, and the worker clears it itself when
        /// it cannot bind.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Thread handles kept so disconnect can poll them for exit and abort them; both are reset
        /// to null at the end of disconnect.
        /// </summary>
        private System.Threading.Thread _workerTask = null, _cleanerTask = null;
        /// <summary>
        /// Written by the worker thread and stopped by both disconnect and the worker; it stays
        /// null when every bind attempt failed.
        /// </summary>
        private System.Net.Sockets.TcpListener tcpListener = null;
        /// <summary>
        /// Created unsignalled; connect blocks on it until the worker has finished its bind
        /// attempts. Because it is auto-reset, it releases one wait per Set and then closes again
        /// for the next connect.
        /// </summary>
        private AutoResetEvent _listenWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Outgoing values waiting for delivery. Writers lock on the list itself (connect clears
        /// it, addToSendQueue appends), so any reader should take the same lock.
        /// </summary>
        public List<GenericDriver.DriverPropertyChangedData> QueueSend = new List<GenericDriver.DriverPropertyChangedData>();

        #endregion

        /// <summary>
        /// Raised from message handling and node connect/disconnect; MessageReceived checks for
        /// subscribers first, but ConnectNode and DisconnectNode invoke it directly.
        /// </summary>
        public event System.Action<GenericDriver.DriverPropertyChangedData> DriverPropertyChangedEvent;

        /// <summary>
        /// Active clients. disconnect, the cleaner and addToSendQueue walk it by index; additions
        /// happen outside this class, since the worker only constructs a ClientHandler with a
        /// reference to this driver.
        /// </summary>
        public GenericDriver.LockedList<ClientHandler> ClientList { get; set; }
        /// <summary>
        /// True only while AddNode's 30-second window is open; GetNewNodeId refuses to hand out ids
        /// outside that window.
        /// </summary>
        public bool InclusionMode { get; set; }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// Collects node identifiers during an inclusion window; AddNode clears it at the start and
        /// joins its contents into the returned string at the end.
        /// </summary>
        public GenericDriver.LockedList<string> NewNodes { get; set; }

        #region public

        /// <summary>
        /// Sets defaults that a later LoadConfig may replace: debug logging on, port 37602,
        /// inclusion off, and empty client and new-node lists. No threads start until
        /// SetIsEnabled("1").
        /// </summary>
        public Esp8266()
        {
            _connected = false;
            Settings = new Esp8266Settings();
            ClientList = new GenericDriver.LockedList<ClientHandler>();
            Settings.DebugMode = true;
            Settings.Port = 37602;
            InclusionMode = false;
            NewNodes = new GenericDriver.LockedList<string>();
        }

        #region interface methods

        /// <summary>
        /// Fixed domain tag: it is stamped on every log entry and event, and it filters the shared
        /// module list down to this driver's modules.
        /// </summary>
        public override string Domain
        {
            get { return "Esp8266"; }
        }

        public bool IsConnected
        {
            get { return this._connected; }
        }

        /// <summary>
        /// Reflects the run flag, so it reads "0" both after a disable and after a connect whose
        /// listener failed to bind.
        /// </summary>
        public string GetIsEnabled()
        {
            if (!_isRunning)
            {
                return "0";
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Any value other than exactly "1" disables, so "true" or "" stop the server. The returned
        /// string is the resulting state, not an echo of the input.
        /// </summary>
        public string SetIsEnabled(string value)
        {
            string result;
            if (value == "1")
            {
                // connect returns false when the worker could not bind the port, so the caller
                // sees "0" even though it asked for "1".
                bool exOK = connect();
                result = exOK ? "1" : "0";
            }
            else
            {
                disconnect();
                result = "0";
            }
            // Saves on both branches. Since nothing here stores the enabled state in Settings,
            // this write persists only the current port and debug flag.
            SaveConfig();
            return result;
        }

        /// <summary>
        /// Returns the stored port as text on success and "" when the input is not an integer. On a
        /// parse failure Settings.Port is left untouched, even though TryParse sets intPort to 0.
        /// </summary>
        public string SetPort(string port)
        {
            string result = "";
            int intPort = Settings.Port;
            // Holds the object lock across the restart so two concurrent port changes cannot
            // interleave their disconnect/connect pairs.
            lock (this)
            {
                if (int.TryParse(port, out intPort))
                {
                    Settings.Port = intPort;
                    // Clamps only the upper end, so "70000" becomes 65535 while smaller numbers
                    // pass through unchanged.
                    Settings.Port = Math.Min(Settings.Port, MAX_PORT);
                    // Rebinding needs a full stop and start: the listener is created only once per
                    // worker thread, so changing Settings.Port alone does not move a running
                    // server.
                    if (_isRunning == true)
                    {
                        disconnect();
                        connect();
                    }
                    result = Settings.Port.ToString();
                }
            }
            // Runs even when parsing failed, rewriting the file with the unchanged settings.
            SaveConfig();
            return result;
        }

        public string GetPort()
        {
            return Settings.Port.ToString();
        }

        /// <summary>
        /// Always reports true, whatever the state of the listener or clients.
        /// </summary>
        public bool IsDeviceConnected()
        {
            return true;
        }

        public string GetDebugMode()
        {
            if (!Settings.DebugMode)
            {
                return "0";
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Only the exact string "1" turns logging on; any other value, including null, turns it
        /// off. The change is saved immediately and echoed back as "1" or "0".
        /// </summary>
        public string SetDebugMode(string mode)
        {
            Settings.DebugMode = mode == "1";
            SaveConfig();
            if (!Settings.DebugMode)
            {
                return "0";
            }
            else
            {
                return "1";
            }
        }

        #endregion

        #region config

        /// <summary>
        /// Returns true only if the whole write succeeded. Any exception, including a missing
        /// config folder or a locked file, is logged at error level and gives false.
        /// </summary>
        public bool SaveConfig()
        {
            bool result = false;
            try
            {
                string configName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, ESP8266_CONFIG_FILE);
                // The old file is deleted before the new one is written, so a failure during
                // serialization leaves no settings file at all.
                if (System.IO.File.Exists(configName))
                {
                    System.IO.File.Delete(configName);
                }
                System.Xml.XmlWriterSettings xmlWriterSettings = new System.Xml.XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                // The serializer is built from the runtime type of Settings, so a derived settings
                // object is written with all of its own members.
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(Settings.GetType());
                System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(configName, xmlWriterSettings);
                xmlSerializer.Serialize(xmlWriter, Settings);
                // Closing the writer flushes the XML to disk; if Serialize throws, this line is
                // skipped and the exception goes to the catch.
                xmlWriter.Close();
                result = true;
            }
            catch (Exception ex)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.error, Description = ex.Message + "\n" + ex.StackTrace });
            }
            return result;
        }

        /// <summary>
        /// Replaces Settings only when the file opens and deserializes cleanly. Otherwise the error
        /// is logged and the current Settings stay in place, so the constructor defaults survive a
        /// missing or corrupt file.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(Esp8266Settings));
                // Reads the same BaseDirectory/config/Esp8266.xml path that SaveConfig writes.
                System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, ESP8266_CONFIG_FILE));
                try
                {
                    Settings = (Esp8266Settings)xmlSerializer.Deserialize(reader);
                }
                finally
                {
                    // The finally block closes the reader even when Deserialize throws on
                    // malformed XML; the exception then reaches the outer catch and is logged.
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.error, Description = ex.Message + "\n" + ex.StackTrace });
            }
        }

        #endregion

        #endregion

        #region private

#region connect/disconnect/tasks

        /// <summary>
        /// Returns true at once if already running; it does not rebind or restart threads.
        /// </summary>
        private bool connect()
        {
            if (_isRunning)
            {
                return true;
            }
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.info, Description = "ESP8266 Connect" });
            }
            // The flag is raised before the worker starts, so the worker's accept loop sees it
            // set. The worker may clear it again if binding fails.
            _isRunning = true;
            // Drops anything queued during an earlier run so stale values are not delivered to
            // clients of the new session.
            lock (this.QueueSend)
            {
                this.QueueSend.Clear();
            }
            _workerTask = new Thread(new ThreadStart(this.workerThread));
            _workerTask.Start();
            // Blocks until the worker has either bound the listener or given up after five tries.
            // Without this wait, the return value below could be read before the bind result is
            // known.
            _listenWaitHandle.WaitOne();
            // Starts even when binding failed; in that case the cleaner sees the cleared flag and
            // exits after its first check.
            _cleanerTask = new Thread(new ThreadStart(this.cleanerThread));
            _cleanerTask.Start();
            // Read after the handshake, so it is false exactly when the worker could not open the
            // listener.
            return _isRunning;
        }

        /// <summary>
        /// Stops the server in this order: clear the run flag, stop the listener to break the
        /// worker out of its blocking accept, stop every client, then wait for and if needed abort
        /// both threads.
        /// </summary>
        private void disconnect()
        {
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.info, Description = "ESP8266 Disconnect" });
            }
            _isRunning = false;
            if (tcpListener != null)
            {
                // Stopping the listener makes a pending AcceptSocket in the worker throw; the
                // worker catches it, re-checks the run flag, and leaves its loop.
                tcpListener.Stop();
            }
            try
            {
                // Walks the clients from the end, so the loop stays in bounds even if StopRead
                // removes the client from the list. Any exception is swallowed so shutdown
                // continues.
                for (int i = this.ClientList.Count - 1; i >= 0; i--)
                {
                    ClientHandler value = this.ClientList[i];
                    value.StopRead();
                }
            }
            catch
            { }
            try
            {
                // A single counter is shared by both wait loops, so the two threads together get
                // at most 20 polls of 50 ms, about one second. Whatever the worker uses is no
                // longer available to the cleaner.
                int n = 0;
                while (_workerTask != null && n < 20 && _workerTask.IsAlive)
                {
                    Thread.Sleep(50);
                    n++;
                }
                if (_workerTask.IsAlive)
                {
                    // Forcibly ends a worker that has not left its loop within the wait budget.
                    _workerTask.Abort();
                }
                while (_cleanerTask != null && n < 20 && _cleanerTask.IsAlive)
                {
                    Thread.Sleep(50);
                    n++;
                }
                // The cleaner is aborted once the shared budget is spent; with the budget used up,
                // the loop above it does not wait at all.
                if (_cleanerTask.IsAlive)
                {
                    _cleanerTask.Abort();
                }
            }
            catch
            { }
            // Clearing both handles lets the next connect create fresh threads; this runs even if
            // an exception was swallowed above.
            _cleanerTask = null;
            _workerTask = null;
        }

        /// <summary>
        /// Every 100 ms, asks each client whether it has timed out and stops those that have. It
        /// runs until the run flag is cleared.
        /// </summary>
        private void cleanerThread()
        {
            // The invariant culture keeps number and date formatting on this thread independent of
            // the host machine's locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            while (_isRunning)
            {
                try
                {
                    // Walks forward by index and re-reads Count on every step; an exception during
                    // a pass is swallowed, and the next pass starts over after the sleep.
                    for (int i = 0; i < this.ClientList.Count; i++)
                    {
                        ClientHandler current = this.ClientList[i];
                        if (current.isTimeout())
                        {
                            current.StopRead();
                        }
                    }
                }
                catch { }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Binds the listener, then reports the outcome to connect through the wait handle. After
        /// that it accepts sockets until the run flag is cleared, handing each one to a new
        /// ClientHandler.
        /// </summary>
        private void workerThread()
        {
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            int n = 0;
            // Tries to bind up to five times, 10 ms apart. For example, a port still held by a
            // just-closed listener may free up between attempts.
            while (n < 5)
            {
                try
                {
                    tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, this.Settings.Port);
                    tcpListener.Start();
                    // Setting the counter to 5 ends the retry loop after a successful start.
                    n = 5;
                }
                catch
                {
                    tcpListener = null;
                    n++;
                    Thread.Sleep(10);
                }
            }
            // After five failed starts the run flag is cleared, which makes connect return false
            // and keeps the accept loop below from running.
            if (tcpListener == null)
            {
                _isRunning = false;
            }
            // Releases connect only after tcpListener and _isRunning hold their final bind result.
            _listenWaitHandle.Set();
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.info, Description = "Server Started" });
            }
            while (_isRunning)
            {
                try
                {
                    // Blocks until a node connects; it throws once disconnect stops the listener,
                    // and the empty catch turns that into another check of the run flag.
                    System.Net.Sockets.Socket socket = tcpListener.AcceptSocket();
                    ClientHandler newClient = new ClientHandler(socket, this);
                    // The handler gets this driver as its owner; reading from the socket begins
                    // here, and the worker goes straight back to accepting.
                    newClient.StartRead();
                }
                catch
                {
                }
            }
            // Stops the listener on the way out as well, which also covers a loop that ended
            // because the flag was cleared without disconnect.
            if (tcpListener != null)
            {
                tcpListener.Stop();
            }
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry { Domain = this.Domain, Level = SystemLogger.Logger.LogLevel.info, Description = "Server Stopped" });
            }
        }

#endregion

        /// <summary>
        /// Blocks the calling thread for 30 seconds with inclusion mode on, then returns the nodes
        /// gathered in NewNodes during that window as a comma-separated list.
        /// </summary>
        public string AddNode()
        {
            string result = "";
            // Clearing first means only nodes reported during this window are returned.
            this.NewNodes.Clear();
            InclusionMode = true;
            // During this sleep, GetNewNodeId returns real ids instead of the sentinel.
            Thread.Sleep(30000);
            InclusionMode = false;
            foreach (string nodeId in this.NewNodes)
            {
                result += nodeId + ", ";
            }

            // Removes the trailing ", " left by the join loop: "N3S0, N3S1, " becomes "N3S0,
            // N3S1". When nothing was collected the result stays "".
            if (result.Length > 2)
            {
                result = result.Substring(0, result.Length - 2);
            }

            // Saves the module list whether or not any node joined.
            GenericDriver.Modules.Instance.SaveModules();
            return result;
        }

        /// <summary>
        /// Removes the first module of this domain with exactly this address. It returns "1" if one
        /// was removed and "0" otherwise, and saves the module list in both cases.
        /// </summary>
        public string RemoveModule(string address)
        {
            string result = "0";
            GenericDriver.Module module = GenericDriver.Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain && mc.Address == address);
            if (module != null)
            {
                GenericDriver.Modules.Instance.ModuleList.Remove(module);
                result = "1";
            }
            GenericDriver.Modules.Instance.SaveModules();
            return result;
        }

        /// <summary>
        /// Outside inclusion mode, returns MAX_PORT (65535) as a "no id" sentinel. Inside it,
        /// returns the lowest node id from 1 upward that no module of this domain uses.
        /// </summary>
        public ushort GetNewNodeId()
        {
            if (!InclusionMode)
            {
                return MAX_PORT;
            }

            ushort newNodeId = 1;
            while (newNodeId < MAX_PORT)
            {
                // Compares the text between the leading character and the first "S". "N12S3"
                // yields "12", so with modules N1S0, N1S1 and N2S0 the search returns 3. Several
                // sensors on one node count as one id.
                if (GenericDriver.Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(this.Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(newNodeId.ToString())) == null)
                {
                    break;
                }
                newNodeId += 1;
            }

            // If ids 1 to 65534 are all taken, the loop ends at 65535, the same value as the
            // sentinel.
            return newNodeId;
        }

        /// <summary>
        /// Parses an "N&lt;node&gt;S&lt;sensor&gt;" address into a Sensor. It returns null when
        /// either letter is missing.
        /// </summary>
        public static Sensor GetSensor(string address)
        {
            Sensor result = null;
            int n = address.IndexOf("N");
            int s = address.IndexOf("S");
            // Only checks that both letters are present; the node digits are always read from the
            // second character up to the "S".
            if (n != -1 && s != -1)
            {
                // For "N12S3": s is 3, so the node part is Substring(1, 2) = "12" and the sensor
                // part is Substring(4, 1) = "3".
                string valueId = address.Substring(1, s - 1);
                string valueSensorId = address.Substring(s + 1, address.Length - s - 1);
                ushort nodeId = 0;
                byte sensorId = 0;
                // Parse failures are ignored and leave the defaults: a node part of "abc" gives
                // NodeId 0, and a sensor part above 255 gives SensorId 0.
                ushort.TryParse(valueId, out nodeId);
                byte.TryParse(valueSensorId, out sensorId);
                result = new Sensor { NodeId = nodeId, SensorId = sensorId };
            }
            return result;
        }

        /// <summary>
        /// Queues a value and wakes every client whose NodeId matches the node parsed from the
        /// value's address. The enqueue and the signalling both happen under the queue lock.
        /// </summary>
        public override void addToSendQueue(GenericDriver.DriverPropertyChangedData sendVal)
        {
            lock(this.QueueSend)
            {
                this.QueueSend.Add(sendVal);
                // The address decides which clients are signalled. For "N12S3", every client with
                // NodeId 12 is woken, whatever sensor it serves.
                Sensor sensor = GetSensor(sendVal.Address);
                try
                {
                    for (int i = 0; i < this.ClientList.Count; i++)
                    {
                        ClientHandler current = this.ClientList[i];
                        // Several clients may share a node id, and all of them are signalled. Any
                        // exception while walking the list is swallowed, and the value stays
                        // queued.
                        if (sensor.NodeId == current.NodeId)
                        {
                            current.SignalSend();
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Handles two kinds of node message. A C_SET value is checked against the registered
        /// module's device type and republished as a "Sensor.*" property. A C_INTERNAL battery
        /// report becomes "Status.Battery" on every module of the sending node. Any other command
        /// is ignored.
        /// </summary>
        public void MessageReceived(Esp8266Message message)
        {
            // Does nothing when nobody subscribes, so incoming values are dropped rather than
            // buffered.
            if (DriverPropertyChangedEvent != null)
            {
                if (message.Msg.Header.Command == (byte)Esp8266Message.Command.C_SET)
                {
                    // Looks up the module by the exact address built from sender and sensor. An
                    // unregistered sensor falls to the not-found log below.
                    GenericDriver.Module module = GetModule(message.Msg.Header.Sender, message.Msg.Header.Sensor);
                    if (module != null)
                    {
                        // Each data type names the device types it may come from, and generic
                        // modules are accepted for all of them. A mismatch is logged only in debug
                        // mode, and no event is raised.
                        switch ((Esp8266Message.DataType)message.Msg.Header.Type)
                        {
                            // Digital values feed several device types. Binary, generic, relay and
                            // dimmer modules get "Sensor.DigitalValue"; door modules get
                            // "Sensor.DoorWindow"; leak modules get "Sensor.Leak".
                            case Esp8266Message.DataType.V_DIGITAL_VALUE:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.binary ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == GenericDriver.Module.DeviceTypes.relay)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == GenericDriver.Module.DeviceTypes.dimmer)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == GenericDriver.Module.DeviceTypes.door)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DoorWindow",
                                        Value = message.getMessageString()
                                    });
                                }
                                else if (module.DeviceType == GenericDriver.Module.DeviceTypes.leak)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Leak",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    // Any other device type for a digital value, such as
                                    // temperature, is rejected and logged as an invalid
                                    // combination.
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Door readings are accepted from door and generic modules and
                            // published as "Sensor.DoorWindow", the same property a door module
                            // receives from a digital value.
                            case Esp8266Message.DataType.V_DOOR:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.door ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DoorWindow",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Leak readings are accepted from leak and generic modules as
                            // "Sensor.Leak".
                            case Esp8266Message.DataType.V_LEAK:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.leak ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Leak",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Temperature is accepted from temperature, thermostat and generic
                            // modules as "Sensor.Temperature".
                            case Esp8266Message.DataType.V_TEMP:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.temperature ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.thermostat ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Temperature",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Humidity is accepted from humidity, hygrometer and generic modules
                            // as "Sensor.Humidity".
                            case Esp8266Message.DataType.V_HUM:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.humidity ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.hygrometer ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Humidity",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Pressure is accepted from barometer and generic modules as
                            // "Sensor.Pressure"; V_FORECAST further down accepts the same device
                            // types.
                            case Esp8266Message.DataType.V_PRESSURE:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.barometer ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Pressure",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Distance is accepted from distance and generic modules as
                            // "Sensor.Distance".
                            case Esp8266Message.DataType.V_DISTANCE:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.distance ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Distance",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Dust level is accepted from dust and generic modules as
                            // "Sensor.DustLevel".
                            case Esp8266Message.DataType.V_DUST_LEVEL:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.dust ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DustLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Instantaneous power is accepted from power and generic modules as
                            // "Sensor.Power"; the power-per-time case below accepts the same
                            // types.
                            case Esp8266Message.DataType.V_POWER:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.power ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Power",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Power per time is accepted from power and generic modules but
                            // published under a separate property, "Sensor.PowerPerTime", so it
                            // does not overwrite the instantaneous reading.
                            case Esp8266Message.DataType.V_POWER_PER_TIME:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.power ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.PowerPerTime",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Flow is accepted from waterflow and generic modules as
                            // "Sensor.WaterFlow".
                            case Esp8266Message.DataType.V_FLOW:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.waterflow ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.WaterFlow",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Volume is also accepted from waterflow modules, but is kept apart
                            // from flow under "Sensor.WaterVolume".
                            case Esp8266Message.DataType.V_VOLUME:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.waterflow ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.WaterVolume",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // UV readings are accepted from uv and generic modules and published
                            // as "Sensor.UVIndex".
                            case Esp8266Message.DataType.V_UV:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.uv ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.UVIndex",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Dimmer level is accepted from dimmer and generic modules as
                            // "Sensor.DimmerLevel". An on/off state from a dimmer comes through
                            // V_DIGITAL_VALUE instead.
                            case Esp8266Message.DataType.V_DIMMER:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.dimmer ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DimmerLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Cover level is accepted from shade and generic modules as
                            // "Sensor.CoverLevel"; V_UP, V_DOWN and V_STOP below accept the same
                            // device types.
                            case Esp8266Message.DataType.V_COVER_LEVEL:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.shade ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.CoverLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Each of the three shade movements has its own property; this one is
                            // "Sensor.Up", and the message string is passed through unchanged.
                            case Esp8266Message.DataType.V_UP:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.shade ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Up",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Published as "Sensor.Down" for shade and generic modules.
                            case Esp8266Message.DataType.V_DOWN:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.shade ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Down",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Published as "Sensor.Stop" for shade and generic modules.
                            case Esp8266Message.DataType.V_STOP:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.shade ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Stop",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Light level is accepted from light and generic modules as
                            // "Sensor.LightLevel".
                            case Esp8266Message.DataType.V_LIGHT_LEVEL:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.light ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.LightLevel",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Analog values are accepted from analog, rgb and generic modules and
                            // published as "Sensor.AnalogValue".
                            case Esp8266Message.DataType.V_ANALOG_VALUE:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.analog ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.rgb ||
                                        module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.AnalogValue",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Forecast is accepted from barometer and generic modules as
                            // "Sensor.Forecast".
                            case Esp8266Message.DataType.V_FORECAST:
                                if (module.DeviceType == GenericDriver.Module.DeviceTypes.barometer ||
                                    module.DeviceType == GenericDriver.Module.DeviceTypes.generic)
                                {
                                    DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                    {
                                        Domain = this.Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Forecast",
                                        Value = message.getMessageString()
                                    });
                                }
                                else
                                {
                                    if (Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = this.Domain,
                                            Level = SystemLogger.Logger.LogLevel.error,
                                            Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                        });
                                    }
                                }
                                break;
                            // Any other data type is logged as an invalid combination, even for
                            // generic modules, because it has no property mapping.
                            default:
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                    {
                                        Domain = this.Domain,
                                        Level = SystemLogger.Logger.LogLevel.error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)message.Msg.Header.Type +
                                            "), DeviceType (" + module.DeviceType +
                                            ") combination"
                                    });
                                }
                                break;
                        }
                    }
                    else
                    {
                        // In debug mode the log records the sender and sensor that had no
                        // registered module; outside debug mode the message is dropped silently.
                        if (Settings.DebugMode)
                        {
                            SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                            {
                                Domain = this.Domain,
                                Level = SystemLogger.Logger.LogLevel.error,
                                Description = "Error messageReceived, module not found. Module:" + message.Msg.Header.Sender + " ,SenderId:" + message.Msg.Header.Sensor
                            });
                        }
                    }
                }
                else if (message.Msg.Header.Command == (byte)Esp8266Message.Command.C_INTERNAL)
                {
                    // Only the battery-level internal message is handled; other internal types are
                    // ignored.
                    if (message.Msg.Header.Type == (byte)Esp8266Message.Internal.I_BATTERY_LEVEL)
                    {
                        // Sends the battery level to every module of the sending node, since it
                        // describes the node, not one sensor. A node with sensors 0 and 2 gets two
                        // "Status.Battery" events.
                        foreach (var module in GenericDriver.Modules.Instance.ModuleList)
                        {
                            // Only this domain's addresses that start with "N" are parsed, so
                            // entries in another format are skipped.
                            if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                            {
                                int s = module.Address.IndexOf("S");
                                if (s != -1)
                                {
                                    // The full text between "N" and "S" must equal the sender id,
                                    // so sender 1 matches "N1S0" but not "N12S0".
                                    string addressNodeId = module.Address.Substring(1, s - 1);
                                    if (addressNodeId.Equals(message.Msg.Header.Sender.ToString()))
                                    {
                                        DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                                        {
                                            Domain = this.Domain,
                                            Address = module.Address,
                                            Property = "Status.Battery",
                                            Value = message.getMessageString()
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises "Status.Connection" = "1" for each registered module of this node, using the same
        /// address matching as the battery report.
        /// </summary>
        public void ConnectNode(uint nodeId)
        {
            foreach (var module in GenericDriver.Modules.Instance.ModuleList)
            {
                if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                {
                    int s = module.Address.IndexOf("S");
                    if (s != -1)
                    {
                        string addressNodeId = module.Address.Substring(1, s - 1);
                        // Compares the whole node part as text, so node 7 marks "N7S0" and "N7S2"
                        // connected but not "N17S0".
                        if (addressNodeId.Equals(nodeId.ToString()))
                        {
                            DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                            {
                                Domain = this.Domain,
                                Address = module.Address,
                                Property = "Status.Connection",
                                Value = "1"
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The counterpart of ConnectNode: it raises "Status.Connection" = "0" for every module of
        /// the node.
        /// </summary>
        public void DisconnectNode(uint nodeId)
        {
            foreach (var module in GenericDriver.Modules.Instance.ModuleList)
            {
                if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                {
                    int s = module.Address.IndexOf("S");
                    if (s != -1)
                    {
                        string addressNodeId = module.Address.Substring(1, s - 1);
                        if (addressNodeId.Equals(nodeId.ToString()))
                        {
                            DriverPropertyChangedEvent(new GenericDriver.DriverPropertyChangedData
                            {
                                Domain = this.Domain,
                                Address = module.Address,
                                Property = "Status.Connection",
                                Value = "0"
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the address key used throughout the module list, for example node 12 and sensor 3
        /// give "N12S3"; GetSensor reverses it.
        /// </summary>
        public string GetHAAddress(ushort nodeId, byte sensorId)
        {
            return "N" + nodeId.ToString() + "S" + sensorId.ToString();
        }

        /// <summary>
        /// Looks up one exact sensor of a node in this domain, or returns null when none is
        /// registered.
        /// </summary>
        public GenericDriver.Module GetModule(ushort nodeId, byte sensorId)
        {
            string address = GetHAAddress(nodeId, sensorId);
            return GenericDriver.Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain && mc.Address == address);
        }

        /// <summary>
        /// Returns the first module of this domain whose node part matches, whatever its sensor, so
        /// with N4S0 and N4S1 registered it returns whichever comes first in the list.
        /// </summary>
        public GenericDriver.Module GetModule(ushort nodeId)
        {
            return GenericDriver.Modules.Instance.ModuleList.Find(delegate (GenericDriver.Module mc) { return mc.Domain.Equals(this.Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(nodeId.ToString()); });
        }
        #endregion
    }
}
