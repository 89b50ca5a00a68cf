/*
 * Runs one TCP client connection to a node. The asynchronous read callback copies incoming bytes
 * into a locked staging buffer and signals an event. A dedicated worker thread waits on the
 * receive, stop and send events. It sends queued property changes that belong to this handler's
 * NodeId, then cuts frames out of the accumulated bytes and dispatches each by command: internal
 * (id request, ping, time, battery), presentation, set and request. StartRead must run after
 * construction to register the handler and start both loops. StopRead unregisters it once,
 * disconnects the node and closes the socket.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using GenericDriver;
using SystemLogger;

namespace Esp8266Driver
{
    public class ClientHandler
    {
        private const uint RX_BUFFER_LEN = 2048;
        private Socket socket;
        private NetworkStream networkStream;
        /// <summary>
        /// Worker thread that runs workerThread; created and started by StartRead, and waited on by
        /// StopRead.
        /// </summary>
        private Thread _workerTask;
        /// <summary>
        /// Stays 0 until an ID request assigns an id or a valid frame's sender is adopted. It
        /// selects which QueueSend entries this handler sends and which other handlers are stopped
        /// as duplicates.
        /// </summary>
        public uint NodeId { set; get; }
        private bool _isRunning;
        /// <summary>
        /// Manual-reset events stay signalled until Reset, so a Set that arrives while the worker
        /// is busy is seen on its next WaitAny.
        /// </summary>
        private ManualResetEvent _receiveWaitHandle;
        private ManualResetEvent _stopWaitHandle;
        private ManualResetEvent _sendWaitHandle;
        /// <summary>
        /// The order matters: WaitAny returns 0 for receive, 1 for stop and 2 for send, and
        /// workerThread branches on those indices.
        /// </summary>
        private WaitHandle[] _waitHandles;
        private int bytesRead;
        /// <summary>
        /// Scratch buffer for each BeginRead, so one read delivers at most 127 bytes.
        /// OnReadComplete copies them out before the next BeginRead reuses it.
        /// </summary>
        private byte[] buffer = new Byte[127];
        /// <summary>
        /// Refreshed on every CRC-valid frame of any kind, not only pings. isTimeout compares it
        /// against _pingTimeout in milliseconds (12000 = 12 s).
        /// </summary>
        private DateTime _lastPing;
        private UInt32 _pingTimeout;
        private Esp8266 _esp;
        /// <summary>
        /// Persistent parse state. Bytemsg holds bytes not yet consumed across receive cycles, and
        /// only the worker thread touches it.
        /// </summary>
        private Esp8266Message msg;
        /// <summary>
        /// Staging area between the read callback (producer) and the worker thread (consumer). It
        /// is always accessed under _rxLock and swapped for an empty array once drained.
        /// </summary>
        private byte[] _rxBuffer;
        private object _rxLock = new object();



        /// <summary>
        /// Only wraps the socket and prepares state; nothing runs until StartRead. All three events
        /// start unsignalled.
        /// </summary>
        public ClientHandler(Socket socketForClient, Esp8266 esp)
        {
            socket = socketForClient;
            networkStream = new NetworkStream(socketForClient);
            _receiveWaitHandle = new ManualResetEvent(false);
            _stopWaitHandle = new ManualResetEvent(false);
            _sendWaitHandle = new ManualResetEvent(false);
            _waitHandles = new WaitHandle[] { _receiveWaitHandle, _stopWaitHandle, _sendWaitHandle };
            _esp = esp;
            _rxBuffer = new byte[0];
            msg = new Esp8266Message();
            // Starting the clock at construction gives a silent new connection the full 12 s
            // before isTimeout reports it.
            _lastPing = DateTime.Now;
            _pingTimeout = 12000;
        }

        /// <summary>
        /// The handler is added to ClientList before any frame can be processed, so the
        /// duplicate-NodeId scan in processReceiveMessage can see it. BeginRead is issued last,
        /// after the worker is ready to consume.
        /// </summary>
        public void StartRead()
        {
            _esp.ClientList.Add(this);
            // Must be true before the thread starts, because workerThread's loop checks it on
            // entry and would exit at once otherwise.
            _isRunning = true;
            _workerTask = new Thread(workerThread);
            _workerTask.Start();
            networkStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(OnReadComplete), null);
        }

        /// <summary>
        /// Called from the read callback, the worker thread and other handlers' duplicate checks.
        /// The result of Remove makes it run only once: every later call returns without doing
        /// anything.
        /// </summary>
        public void StopRead()
        {
            try
            {
                if (!_esp.ClientList.Remove(this))
                {
                    return;
                }
                _isRunning = false;
                // Wakes the worker out of WaitAny so it sees the cleared flag without waiting for
                // the 500 ms timeout.
                _stopWaitHandle.Set();
                _esp.DisconnectNode(NodeId);
                // Polls up to 20 × 50 ms = 1 s for the worker to finish. The wait is skipped when
                // StopRead runs on the worker thread itself, which could never see itself end.
                for (int i = 0; _workerTask != null && _workerTask != Thread.CurrentThread && i < 20 && _workerTask.IsAlive; i++)
                { 
                    Thread.Sleep(50);
                }
                if (_workerTask.IsAlive) 
                {
                    _workerTask.Abort();
                }
            }
            catch
            {
            }
            // Runs after the shutdown steps, including when one of them threw and the empty catch
            // swallowed it; the early return for an already removed handler skips it.
            closeSocket();
        }

        /// <summary>
        /// Runs on a thread-pool thread and chains itself: each completed read with data issues the
        /// next BeginRead. A zero-byte read means the peer closed the connection. An exception,
        /// such as reading from a stream closeSocket has closed, also ends in StopRead.
        /// </summary>
        private void OnReadComplete(IAsyncResult ar)
        {
            try
            {
                if (networkStream != null)
                {
                    bytesRead = networkStream.EndRead(ar);
                    if (bytesRead > 0)
                    {
                        lock (_rxLock)
                        {
                            // Only the first bytesRead bytes are taken, because the rest of buffer
                            // may hold stale data. Example: 3 staged bytes plus a 5-byte read give
                            // an 8-byte _rxBuffer.
                            _rxBuffer = _rxBuffer.Concat(buffer.Take(bytesRead)).ToArray();
                        }
                        _receiveWaitHandle.Set();
                        // Re-armed only after the copy above, since the next read overwrites
                        // buffer.
                        networkStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(OnReadComplete), null);
                    }
                    else
                    {
                        StopRead();
                    }
                }
                else
                {
                    // networkStream is null once closeSocket has run; signalling still wakes the
                    // worker so it can observe the cleared flag.
                    _receiveWaitHandle.Set();
                }
            }
            catch (Exception e)
            {
                StopRead();
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Clearing the flag and setting the stop event first lets the worker's loop end. The
        /// stream and socket are closed in separate try blocks so a failure in one does not skip
        /// the other. The fields are then nulled, which OnReadComplete checks.
        /// </summary>
        private void closeSocket()
        {
            try
            {
                _isRunning = false;
                _stopWaitHandle.Set();
            }
            catch
            {
            }
            try
            {
                if (networkStream != null)
                {
                    networkStream.Close();
                }
            }
            catch
            {
            }
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch
            {
            }
            networkStream = null;
            socket = null;
        }

        /// <summary>
        /// Returns false when the address maps to no sensor, or when getDataTypeFromProperty finds
        /// no wire type for the property (the header type stays V_UNDEFINED). Otherwise it sends a
        /// C_SET frame from ROUTER_NODE_ID with acknowledgement requested and returns write's
        /// result.
        /// </summary>
        private bool send(DriverPropertyChangedData sendVal, bool enableAck)
        {
            bool ret = false;
            var sensor = Esp8266.GetSensor(sendVal.Address);
            if (sensor != null)
            {
                Esp8266Message returnmsg = build(new Esp8266Message(), Esp8266Message.ROUTER_NODE_ID, (byte)Esp8266Message.Command.C_SET,
                    (byte)getDataTypeFromProperty(sendVal), sensor.SensorId, enableAck).Set(sendVal.Value);
                if (returnmsg.Msg.header.Type == (byte)Esp8266Message.DataType.V_UNDEFINED)
                    return false;
                ret = write(returnmsg);
            }
            return ret;
        }

        /// <summary>
        /// Maps a module's device type plus a property name to the wire data type. Example: a
        /// DIMMER with "Sensor.DimmerLevel" gives V_DIMMER. It assumes the address resolves to a
        /// sensor, because sensor is dereferenced unchecked; send checks this first. Returns
        /// V_UNDEFINED for an unknown module or an unmapped property.
        /// </summary>
        private Esp8266Message.DataType getDataTypeFromProperty(DriverPropertyChangedData sendVal)
        {
            Esp8266Message.DataType ret = Esp8266Message.DataType.V_UNDEFINED;
            Sensor sensor = Esp8266.GetSensor(sendVal.Address);
            var module = _esp.GetModule(sensor.NodeId, sensor.SensorId);
            if (module != null)
            {
                switch (module.DeviceType)
                {
                    case Module.DeviceTypes.SENSOR_CONTACT:
                        if (sendVal.Property == "Sensor.DigitalValue")
                            ret = Esp8266Message.DataType.V_DIGITAL_VALUE;
                        break;
                    case Module.DeviceTypes.ANALOG_SENSOR:
                        if (sendVal.Property == "Sensor.AnalogValue")
                            ret = Esp8266Message.DataType.V_ANALOG_VALUE;
                        break;
                    case Module.DeviceTypes.SENSOR_TEMP:
                        if (sendVal.Property == "Sensor.Temperature")
                            ret = Esp8266Message.DataType.V_TEMP;
                        break;
                    case Module.DeviceTypes.SENSOR_HUMIDITY:
                        if (sendVal.Property == "Sensor.Humidity")
                            ret = Esp8266Message.DataType.V_HUM;
                        break;
                    case Module.DeviceTypes.SENSOR_LIGHT:
                        if (sendVal.Property == "Sensor.LightLevel")
                            ret = Esp8266Message.DataType.V_LIGHT_LEVEL;
                        break;
                    case Module.DeviceTypes.DIMMER:
                        if (sendVal.Property == "Sensor.DigitalValue")
                            ret = Esp8266Message.DataType.V_DIGITAL_VALUE;
                        if (sendVal.Property == "Sensor.DimmerLevel")
                            ret = Esp8266Message.DataType.V_DIMMER;
                        break;
                    case Module.DeviceTypes.CURTAIN:
                        if (sendVal.Property == "Sensor.Up")
                            ret = Esp8266Message.DataType.V_UP;
                        if (sendVal.Property == "Sensor.Down")
                            ret = Esp8266Message.DataType.V_DOWN;
                        if (sendVal.Property == "Sensor.Stop")
                            ret = Esp8266Message.DataType.V_STOP;
                        if (sendVal.Property == "Sensor.CoverLevel")
                            ret = Esp8266Message.DataType.V_COVER_LEVEL;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reverse of getDataTypeFromProperty, used for C_REQ frames. SENSOR_LIGHT has no entry
        /// here, so it, like any other unmatched pair, yields string.Empty, which
        /// processReceiveMessage treats as an invalid data type.
        /// </summary>
        private string getModuleParameterFromDataType(Module.DeviceTypes deviceType, Esp8266Message.DataType dataType)
        {
            string ret = string.Empty;
            switch (deviceType)
            {
                case Module.DeviceTypes.SENSOR_CONTACT:
                    if (dataType == Esp8266Message.DataType.V_DIGITAL_VALUE)
                        ret = "Sensor.DigitalValue";
                    break;
                case Module.DeviceTypes.ANALOG_SENSOR:
                    if (dataType == Esp8266Message.DataType.V_ANALOG_VALUE)
                        ret = "Sensor.AnalogValue";
                    break;
                case Module.DeviceTypes.SENSOR_TEMP:
                    if (dataType == Esp8266Message.DataType.V_TEMP)
                        ret = "Sensor.Temperature";
                    break;
                case Module.DeviceTypes.SENSOR_HUMIDITY:
                    if (dataType == Esp8266Message.DataType.V_HUM)
                        ret = "Sensor.Humidity";
                    break;
                case Module.DeviceTypes.DIMMER:
                    if (dataType == Esp8266Message.DataType.V_DIGITAL_VALUE)
                        ret = "Sensor.DigitalValue";
                    if (dataType == Esp8266Message.DataType.V_DIMMER)
                        ret = "Sensor.DimmerLevel";
                    break;
                case Module.DeviceTypes.CURTAIN:
                    if (dataType == Esp8266Message.DataType.V_UP)
                        ret = "Sensor.Up";
                    if (dataType == Esp8266Message.DataType.V_DOWN)
                        ret = "Sensor.Down";
                    if (dataType == Esp8266Message.DataType.V_STOP)
                        ret = "Sensor.Stop";
                    if (dataType == Esp8266Message.DataType.V_COVER_LEVEL)
                        ret = "Sensor.CoverLevel";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// For callers that have added entries to _esp.QueueSend; wakes this handler's worker so it
        /// scans the queue.
        /// </summary>
        public void SignalSend()
        {
            _sendWaitHandle.Set();
        }

        /// <summary>
        /// Sole consumer of both the send queue (for this NodeId) and the received bytes. It loops
        /// until _isRunning is cleared and finishes by calling StopRead.
        /// </summary>
        private void workerThread()
        {
            // Makes culture-sensitive formatting and parsing on this thread independent of the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                if (_esp.Settings.DebugMode)
                {
                    Logger.Instance.WriteToLog(new LogEntry
                    {
                        Domain = "Esp8266",
                        Level = Logger.LogLevel.DEBUG,
                        Description = "Client open"
                    });
                }
                DriverPropertyChangedData val = null;
                while (_isRunning)
                {
                    // Returns the lowest index among signalled handles, or WaitHandle.WaitTimeout
                    // after 500 ms. Index 1 (stop) and the timeout fall through both branches and
                    // only re-test _isRunning.
                    int i = WaitHandle.WaitAny(_waitHandles, 500);
                    // The queue is also drained on receive, so pending sends go out whenever the
                    // node talks, even without a SignalSend.
                    if (i == 2 || i == 0)
                    {
                        // Reset happens before the drain, so a SignalSend during the drain sets
                        // the event again and is not lost.
                        _sendWaitHandle.Reset();
                        // QueueSend is shared by all handlers, so it is locked for the whole scan
                        // and for every send it triggers.
                        lock (_esp.QueueSend)
                        {
                            if (_esp.QueueSend.Count > 0)
                            {
                                // After RemoveAt, j-- keeps the index on the element that moved
                                // into the freed slot. Example with NodeId 5 and queue [A(5),
                                // B(5), C(7)]: A is removed, B moves to 0 and is removed, and C
                                // stays.
                                for (int j = 0; j < _esp.QueueSend.Count; j++)
                                {
                                    val = _esp.QueueSend[j];
                                    // An address that resolves to no sensor compares as null and
                                    // never equals NodeId, so such entries stay in the queue for
                                    // this handler.
                                    if (Esp8266.GetSensor(val.Address)?.NodeId == NodeId)
                                    {
                                        _esp.QueueSend.RemoveAt(j);
                                        j--;
                                        if (_esp.Settings.DebugMode)
                                        {
                                            Logger.Instance.WriteToLog(new LogEntry
                                            {
                                                Domain = "Esp8266",
                                                Level = Logger.LogLevel.DEBUG,
                                                Description = "Send address:" + val.Address + ", property:" + val.Property +
                                                ", value:" + val.Value
                                            });
                                        }
                                        send(val, true);
                                    }
                                }
                            }
                        }
                    }
                    if (i == 0)
                    {   //Receive
                        // Reset before taking the staged bytes, so bytes that arrive after the
                        // copy signal the event again.
                        _receiveWaitHandle.Reset();
                        // Only the move into msg.Bytemsg holds the lock; the parsing below runs
                        // outside it, so the read callback is not blocked.
                        lock (_rxLock)
                        {
                            if (_rxBuffer.Length > 0)
                            {
                                msg.Bytemsg = msg.Bytemsg.Concat(_rxBuffer).ToArray();
                                _rxBuffer = new byte[0];
                            }
                        }
                        //Remove invalid data
                        while (msg.Bytemsg.Length > 0)
                        {
                            // Resynchronises by dropping leading bytes until a START_MSG byte is
                            // first. Example: [x, y, START_MSG, ...] loses two bytes. With no
                            // START_MSG the buffer empties.
                            if (msg.Bytemsg[0] == Esp8266Message.START_MSG)
                                break;
                            else
                                msg.Bytemsg = msg.Bytemsg.Skip(1).ToArray();
                        }
                        if (msg.Bytemsg.Length > 0)
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Rx:" + BitConverter.ToString(msg.Bytemsg)
                                });
                            }
                            // processReceiveMessage reads msg.Msg.Header, so this must run on the
                            // current bytes first.
                            msg.ByteArrayToMessage();
                            // Handles at most one frame per call and re-signals the receive event
                            // when it consumes one, so the next loop pass continues with the
                            // remaining bytes.
                            processReceiveMessage();
                        }
                    }
                }
                if (_esp.Settings.DebugMode)
                {
                    Logger.Instance.WriteToLog(new LogEntry
                    {
                        Domain = "Esp8266",
                        Level = Logger.LogLevel.DEBUG,
                        Description = "Stop client, nodeId:" + NodeId
                    });
                }
                // Reached when the flag was cleared elsewhere; StopRead then returns at once if
                // the handler was already removed.
                StopRead();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                StopRead();
            }
        }

        /// <summary>
        /// Acts only when the whole frame, header plus Header.Length payload bytes, is buffered; a
        /// partial frame is left for a later receive. Only the CRC decides whether the frame is
        /// handled or a single byte is dropped.
        /// </summary>
        private void processReceiveMessage()
        {
            if (msg.Bytemsg.Length >= msg.Msg.Header.Length + Esp8266Message.HEADER_SIZE)
            {
                if (_esp.Settings.DebugMode)
                {
                    Logger.Instance.WriteToLog(new LogEntry
                    {
                        Domain = "Esp8266",
                        Level = Logger.LogLevel.DEBUG,
                        Description = "Receive: command: " + msg.Msg.Header.Command + ", type: " + msg.Msg.Header.Type + 
                        ", len: " + msg.Bytemsg.Length + ", sender: " + msg.Msg.Header.Sender + ", sensor:" + msg.Msg.Header.Sensor +
                        ", crc: " + msg.Msg.Header.Crc + "(" + (msg.IsCRCOk() ? "OK" : "Error") +")"
                    });
                }
                // With a bad CRC only the start byte is dropped, so the next pass scans for the
                // next START_MSG instead of trusting the bad length.
                int used = 1;
                if (msg.IsCRCOk())
                {
                    used = msg.Msg.Header.Length + Esp8266Message.HEADER_SIZE;
                    byte command = msg.Msg.Header.Command;
                    byte type = msg.Msg.Header.Type;
                    ushort sender = msg.Msg.Header.Sender;
                    byte sensor = msg.Msg.Header.Sensor;
                    // Any CRC-valid frame refreshes the liveness time used by isTimeout.
                    _lastPing = DateTime.Now;
                    //Check the double NodeIds
                    if (msg.Msg.Header.Sender != 0xFFFF)
                    {
                        // Any other handler that claims the same sender id is stopped, leaving
                        // this connection as the only one for that node. Failures for individual
                        // handlers are swallowed.
                        for (int i = 0; i < _esp.ClientList.Count; i++)
                        {
                            try
                            {
                                ClientHandler ch = _esp.ClientList[i];
                                if (!ch.Equals(this))
                                {
                                    if (ch.NodeId == msg.Msg.Header.Sender)
                                    {
                                        ch.StopRead();
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Adopts the sender id only while this handler has none. Example: NodeId 0
                        // and sender 12 disconnect node 12, set NodeId to 12 and connect node 12
                        // again under this handler.
                        if (NodeId == 0)
                        {
                            if (NodeId != msg.Msg.Header.Sender)
                            {
                                _esp.DisconnectNode(msg.Msg.Header.Sender);
                                NodeId = msg.Msg.Header.Sender;
                                _esp.ConnectNode(NodeId);
                            }
                        }
                    }
                    

                    //Process internal message
                    if (msg.Msg.Header.Command == (byte)Esp8266Message.Command.C_INTERNAL)
                    {
                        // An ID request is answered only in inclusion mode and only for
                        // NODE_SENSOR_ID. Otherwise it falls through the later checks and is
                        // logged as an invalid internal type.
                        if (msg.Msg.Header.Type == (byte)Esp8266Message.Internal.I_ID_REQUEST && _esp.InclusionMode && sensor==Esp8266Message.NODE_SENSOR_ID)
                        {

                            UInt16 newNodeId = _esp.GetNewNodeId();
                            NodeId = newNodeId;
                            _esp.ConnectNode(NodeId);
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Receive: RequestId"
                                });
                            }
                            // The reply reuses msg as the outgoing frame and returns the new id
                            // from ROUTER_NODE_ID without requesting acknowledgement; the ping and
                            // time replies below do the same.
                            write(build(msg, Esp8266Message.ROUTER_NODE_ID, (byte)Esp8266Message.Command.C_INTERNAL, 
                                (byte)Esp8266Message.Internal.I_ID_RESPONSE, Esp8266Message.NODE_SENSOR_ID, false).Set(newNodeId));
                        }
                        else if (msg.Msg.Header.Type == (byte)Esp8266Message.Internal.I_PING)
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Receive: Ping, nodeId:" + NodeId
                                });
                            }
                            write(build(msg, Esp8266Message.ROUTER_NODE_ID, (byte)Esp8266Message.Command.C_INTERNAL, 
                                (byte)Esp8266Message.Internal.I_PING_RESPONSE, Esp8266Message.NODE_SENSOR_ID, false).Set(""));
                        }
                        else if (command == (byte)Esp8266Message.Command.C_INTERNAL &&
                            type == (byte)Esp8266Message.Internal.I_TIME)
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Receive: request time, nodeId:" + NodeId
                                });
                            }
                            // Seconds since the Unix epoch in UTC; Convert.ToUInt32 rounds the
                            // fractional seconds to a whole number.
                            UInt32 currentTime = Convert.ToUInt32(Math.Abs((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds));
                            write(build(msg, Esp8266Message.ROUTER_NODE_ID, (byte)Esp8266Message.Command.C_INTERNAL,
                                (byte)Esp8266Message.Internal.I_TIME, Esp8266Message.NODE_SENSOR_ID, false).Set(currentTime));
                        }
                        else if (msg.Msg.Header.Type == (byte)Esp8266Message.Internal.I_BATTERY_LEVEL)
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Receive: battery level, nodeId:" + NodeId
                                });
                            }
                            _esp.MessageReceived(msg);
                        }
                        else
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                Logger.Instance.WriteToLog(new LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = Logger.LogLevel.DEBUG,
                                    Description = "Invalid internal message type"
                                });
                            }
                        }


                    }//Process presentation message
                    else if (msg.Msg.Header.Command == (byte)Esp8266Message.Command.C_PRESENTATION)
                    {
                        // A presentation creates a module only when none exists for (sender,
                        // sensor) and inclusion mode is on. Presentations for NODE_SENSOR_ID never
                        // create one. MessageReceived gets the frame in every case, known or not.
                        var module = _esp.GetModule(sender, sensor);
                        if (module != null || _esp.InclusionMode)
                        {
                            if (sensor != Esp8266Message.NODE_SENSOR_ID)
                            {
                                if (_esp.Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                    {
                                        Domain = "Esp8266",
                                        Level = SystemLogger.Logger.LogLevel.DEBUG,
                                        Description = "Rx: Sensor presentation NodeId:" + sender + ",SensorId:" + sensor + ",type:"
                                        + (Module.DeviceTypes)msg.Msg.Header.Type + ",data:" + msg.getMessageString()
                                    });
                                }

                                if (module == null)
                                {
                                    // A new module is recorded in NewNodes and created with the
                                    // frame type as its device type and the default properties
                                    // from getDeviceParameters. The module list is then saved
                                    // straight away.
                                    _esp.NewNodes.Add(_esp.GetHAAddress(sender, sensor));
                                    if (_esp.Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = "Esp8266",
                                            Level = SystemLogger.Logger.LogLevel.DEBUG,
                                            Description = "Add new module NodeId:" + sender + ",SensorId:" + sensor + ",type:"
                                            + (Module.DeviceTypes)msg.Msg.Header.Type + ",data:" + msg.getMessageString()
                                        });
                                    }
                                    Modules.Instance.Add(new Module
                                    {
                                        Domain = _esp.Domain,
                                        Address = _esp.GetHAAddress(sender, sensor),
                                        DeviceType = (Module.DeviceTypes)msg.Msg.Header.Type,
                                        Properties = getDeviceParameters(type)
                                    });
                                    Modules.Instance.SaveModules();
                                }
                            }
                        }

                        _esp.MessageReceived(msg);
                    }//Process set message
                    else if (msg.Msg.Header.Command == (byte)Esp8266Message.Command.C_SET)
                    {
                        // Set frames are forwarded only for registered modules; others are logged
                        // as an invalid node id when debugging.
                        var module = _esp.GetModule(sender, sensor);
                        if (module != null)
                        {
                            _esp.MessageReceived(msg);
                        }
                        else
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                {
                                    Domain = "Esp8266",
                                    Level = SystemLogger.Logger.LogLevel.ERROR,
                                    Description = "Rx: invalid node id. Node:" + sender + " ,sensor:" + sensor
                                });
                            }
                        }

                    }//Process request message
                    else if (msg.Msg.Header.Command == (byte)Esp8266Message.Command.C_REQ)
                    {
                        // Answers a request with a C_SET frame that carries the same type and
                        // sensor id and the module's current property value. Example: a DIMMER
                        // asking for V_DIMMER gets the value of "Sensor.DimmerLevel".
                        var module = _esp.GetModule(sender, sensor);
                        if (module != null)
                        {
                            string property = getModuleParameterFromDataType(module.DeviceType, (Esp8266Message.DataType)type);
                            if (property != string.Empty)
                            {

                                var mp = module.FindProperty(property);
                                if (mp != null)
                                {
                                    Esp8266Message sendmsg = build(new Esp8266Message(), Esp8266Message.ROUTER_NODE_ID, (byte)Esp8266Message.Command.C_SET,
                                        type, sensor, false).Set(mp.Value);
                                    write(sendmsg);
                                }
                                else
                                {
                                    if (_esp.Settings.DebugMode)
                                    {
                                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                        {
                                            Domain = _esp.Domain,
                                            Level = SystemLogger.Logger.LogLevel.ERROR,
                                            Description = "Rx: property not found:" + sender + " ,sensor:" + sensor + ", property:" + property
                                        });
                                    }
                                }
                            }
                            else
                            {
                                if (_esp.Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                    {
                                        Domain = _esp.Domain,
                                        Level = SystemLogger.Logger.LogLevel.ERROR,
                                        Description = "Rx: Invalid data type:" + sender + " ,sensor:" + sensor + ", type:" + type
                                    });
                                }

                            }
                        }
                        else
                        {
                            if (_esp.Settings.DebugMode)
                            {
                                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                                {
                                    Domain = _esp.Domain,
                                    Level = SystemLogger.Logger.LogLevel.ERROR,
                                    Description = "Rx: invalid node id. Node:" + sender + " ,sensor:" + sensor
                                });
                            }
                        }
                    }
                }
                else
                {
                    if (_esp.Settings.DebugMode)
                    {
                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                        {
                            Domain = "Esp8266",
                            Level = SystemLogger.Logger.LogLevel.DEBUG,
                            Description = "Invalid CRC"
                        });
                    }

                }
                // Removes the consumed bytes (the whole frame, or one byte after a CRC error);
                // anything left over may start the next frame.
                msg.Bytemsg = msg.Bytemsg.Skip(used).ToArray();
                // The next frame may already be in the buffer.
                _receiveWaitHandle.Set();
            }
        }

        /// <summary>
        /// True when more than _pingTimeout ms (12 s) have passed since the last valid frame or
        /// construction. Example: 12.5 s of silence returns true. It only reports the timeout; it
        /// does not stop the handler.
        /// </summary>
        public bool isTimeout()
        {
            bool ret = false;
            if ((DateTime.Now - _lastPing).TotalMilliseconds > _pingTimeout)
            {
                if (_esp.Settings.DebugMode)
                {
                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry
                    {
                        Domain = "Esp8266",
                        Level = SystemLogger.Logger.LogLevel.DEBUG,
                        Description = "Cient timeout"
                    });
                }
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Sends only the first Header.Length + HEADER_SIZE bytes of the serialised message, with
        /// the sum cast to a byte. The send is synchronous on the socket and the method returns
        /// true unless Send throws.
        /// </summary>
        private bool write(Esp8266Message message)
        {
            Byte len=(byte)(message.Msg.header.Length+Esp8266Message.HEADER_SIZE);
            if (_esp.Settings.DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry
                {
                    Domain = "Esp8266",
                    Level = Logger.LogLevel.DEBUG,
                    Description = "Tx:" + BitConverter.ToString(message.MessageToByteArray(), 0, len)
                });
                Logger.Instance.WriteToLog(new LogEntry
                {
                    Domain = "Esp8266",
                    Level = Logger.LogLevel.DEBUG,
                    Description = "Transmit: command: " + message.Msg.Header.Command + ", type: " + message.Msg.Header.Type +
                    ", len: " + message.Bytemsg.Length + ", sender: " + message.Msg.Header.Sender + ", sensor:" + message.Msg.Header.Sensor +
                    ", crc: " + message.Msg.Header.Crc + ", data:" + message.getMessageString()
                });
            }
            socket.Send(message.MessageToByteArray(),0,len,SocketFlags.None);
            return true;
        }

        /// <summary>
        /// Fills the routing and control header fields in place and returns the same instance so
        /// callers can chain Set. Ack is always cleared, and RequestAck is 1 only when enableAck is
        /// true. Length, payload and CRC are left to the caller.
        /// </summary>
        private Esp8266Message build(Esp8266Message message, UInt16 sender, byte command,
            byte type, byte sensor, bool enableAck)
        {
            message.Msg.header.Start = Esp8266Message.START_MSG;
            message.Msg.header.Version = Esp8266Message.PROTOCOL_VERSION;
            message.Msg.header.Sender = sender;
            message.Msg.header.Command = command;
            message.Msg.header.Type = type;
            message.Msg.header.Sensor = sensor;
            message.Msg.header.RequestAck = enableAck ? (byte)1 : (byte)0;
            message.Msg.header.Ack = 0;
            return message;
        }

        /// <summary>
        /// Default property list for a newly presented module type. Every list ends with
        /// "Status.Connection", and an unknown type gets only that. Grouped cases share a list,
        /// e.g. THERMOSTAT uses the temperature list.
        /// </summary>
        private List<ModuleParameter> getDeviceParameters(byte sensorType)
        {
            List<ModuleParameter> list = new List<ModuleParameter>();

            switch ((Module.DeviceTypes)sensorType)
            {
                case Module.DeviceTypes.SENSOR_BINARY:
                    list.Add(new ModuleParameter { Name = "Sensor.DigitalValue" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_CONTACT:
                    list.Add(new ModuleParameter { Name = "Sensor.DigitalValue" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_DOOR_STATUS:
                    list.Add(new ModuleParameter { Name = "Sensor.DoorWindow" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.THERMOSTAT:
                case Module.DeviceTypes.SENSOR_TEMP:
                    list.Add(new ModuleParameter { Name = "Sensor.Temperature" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.MULTILEVEL_SENSOR:
                case Module.DeviceTypes.SENSOR_HUMIDITY:
                    list.Add(new ModuleParameter { Name = "Sensor.Humidity" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_BARO:
                    list.Add(new ModuleParameter { Name = "Sensor.Pressure" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_LEAK:
                    list.Add(new ModuleParameter { Name = "Sensor.Leak" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_LIGHT:
                    list.Add(new ModuleParameter { Name = "Sensor.LightLevel" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_ANALOG:
                case Module.DeviceTypes.ANALOG_SENSOR:
                    list.Add(new ModuleParameter { Name = "Sensor.AnalogValue" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.DIMMER:
                    list.Add(new ModuleParameter { Name = "Sensor.DimmerLevel" });
                    list.Add(new ModuleParameter { Name = "Sensor.DigitalValue" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.CURTAIN:
                    list.Add(new ModuleParameter { Name = "Sensor.CoverLevel" });
                    list.Add(new ModuleParameter { Name = "Sensor.Up" });
                    list.Add(new ModuleParameter { Name = "Sensor.Down" });
                    list.Add(new ModuleParameter { Name = "Sensor.Stop" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_DIST:
                    list.Add(new ModuleParameter { Name = "Sensor.Distance" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_DUST:
                    list.Add(new ModuleParameter { Name = "Sensor.DustLevel" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_POWER:
                    list.Add(new ModuleParameter { Name = "Sensor.Power" });
                    list.Add(new ModuleParameter { Name = "Sensor.PowerPerTime" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_WATER:
                    list.Add(new ModuleParameter { Name = "Sensor.WaterFlow" });
                    list.Add(new ModuleParameter { Name = "Sensor.WaterVolume" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                case Module.DeviceTypes.SENSOR_UV:
                    list.Add(new ModuleParameter { Name = "Sensor.UVIndex" });
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
                default:
                    list.Add(new ModuleParameter { Name = "Status.Connection" });
                    break;
            }
            return list;
        }



    }
}
