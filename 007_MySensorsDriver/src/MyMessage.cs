using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MySensorsDriver
{
    #region MyMessage

    public class MyMessage
    {        
        public const int PROTOCOL_VERSION = 2;      // Version of the protocol
        public const int MAX_MESSAGE_LENGTH = 32;   // Max message length in bytes
        public const int HEADER_SIZE = 7;           // Header size in bytes
        /// <summary>
        /// 32 - 7 = 25 payload bytes.
        /// </summary>
        public const int MAX_PAYLOAD = (MAX_MESSAGE_LENGTH- HEADER_SIZE);                       // Max payload size
        /// <summary>
        /// One byte longer than a message, matching dataall, so a full 32-byte payload read still
        /// leaves a terminating byte.
        /// </summary>
        public byte[] Bytemsg = new byte[MAX_MESSAGE_LENGTH + 1];

        /// <summary>
        /// Explicit offsets give the exact 7-byte wire layout of the header, one byte per field.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct HeaderStruct
        {
            [FieldOffset(0)]
            byte last;              //destination last address in message path
            [FieldOffset(1)]
            byte sender;            //Original sender
            [FieldOffset(2)]
            byte destination;       //destination address
            [FieldOffset(3)]
            byte version_length;    // bitfield 3bit(Version)/5bit(Length) 
            [FieldOffset(4)]
            byte command_ack_payload;
                                    // bitfield 3bit(Command)/1bit(RequestAck)/1bit(Ack)/3bit(PayloadType)
            [FieldOffset(5)]
            byte type;              //Varies depending on command. Indicates which type of value this message contains
            [FieldOffset(6)]
            byte sensor;            //ID of the sensor (child) that this messages goes to, or originates from

            public byte Version
            {
                get { return (byte)(version_length & 0x07); }
                // Setters keep the other bits of the shared byte: e.g. version 2, length 5 gives
                // (5 << 3) + 2 = 0x2A. Values wider than the field are masked, not rejected.
                set { version_length = (byte)((version_length & 0xF8)+(value & 0x07)); }
            }

            public byte Length
            {
                get { return (byte)((version_length >> 3)&0x1F); }
                // The 5-bit field caps the length at 31 even though a payload holds at most 25
                // bytes.
                set { version_length = (byte)((version_length & 0x07) +((value & 0x1F) << 3)); }
            }

            public byte Command
            {
                get { return (byte)(command_ack_payload & 0x07); }
                set { command_ack_payload = (byte)((command_ack_payload & 0xF8) + (value & 0x07)); }
            }

            public byte RequestAck
            {
                get { return (byte)((command_ack_payload >> 3) & 0x01); }
                // The mask clears only bit 3 before adding, so the + acts as an OR.
                set { command_ack_payload = (byte)((command_ack_payload & 0xF7) + ((value & 0x01) << 3)); }
            }

            public byte Ack
            {
                get { return (byte)((command_ack_payload >> 4) & 0x01); }
                set { command_ack_payload = (byte)((command_ack_payload & 0xEF) + ((value & 0x01) << 4)); }
            }

            public byte PayloadType
            {
                get { return (byte)((command_ack_payload >> 5) & 0x07); }
                // The top 3 bits hold the PayloadType enum value, 0 to 7.
                set { command_ack_payload = (byte)((command_ack_payload & 0x1F) + ((value & 0x07) << 5)); }
            }

            public byte Sender
            {
                get { return sender; }
                set { sender = value; }
            }

            public byte Last
            {
                get { return last; }
                set { last = value; }
            }

            public byte Destination
            {
                get { return destination; }
                set { destination = value; }
            }

            public byte Type
            {
                get { return type; }
                set { type = value; }
            }
            public byte Sensor
            {
                get { return sensor; }
                set { sensor = value; }
            }
        }

        /// <summary>
        /// data overlaps dataall from byte 7, so writing the payload through data and reading the
        /// whole message through dataall see the same memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public unsafe struct MessageStruct
        {
            [FieldOffset(0)]
            public HeaderStruct header;
            [FieldOffset(HEADER_SIZE)]
            public fixed byte data[MAX_PAYLOAD + 1];

            [FieldOffset(0)]
            public fixed byte dataall[MAX_MESSAGE_LENGTH + 1];

            public HeaderStruct Header
            {
                get { return header; }
                set { header = value; }
            }
        }

        public MessageStruct Msg;

        /// <summary>
        /// Bytemsg is pinned so the GC cannot move it while its address is marshalled into Msg;
        /// freeing the handle afterwards unpins it.
        /// </summary>
        public void ByteArrayToMessage()
        {
            GCHandle handle = GCHandle.Alloc(Bytemsg, GCHandleType.Pinned);
            Msg = (MessageStruct)Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(),
                    typeof(MessageStruct));
            handle.Free();
        }

        public Byte[] MessageToByteArray()
        {
            // The structure is 33 bytes, one more than a message, because dataall reserves an
            // extra byte.
            int rawsize = Marshal.SizeOf(Msg);
            Byte[] rawdatas = new Byte[rawsize];
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            // Passing true frees the old contents of the buffer, which is freshly allocated here
            // and holds nothing to free.
            Marshal.StructureToPtr(Msg, buffer, true);
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
         return rawdatas;
        }

        //return payload string;
        public unsafe string getMessageString()
        {
            string ret_str;
            // Returned as-is for P_CUSTOM or any payload type not listed below.
            ret_str = "unsuported";

            switch (Msg.Header.PayloadType)
            {
                case (int)PayloadType.P_STRING:
                    fixed (byte* dptr = Msg.data)
                    {
                        // Length is clamped to MAX_PAYLOAD so the copy never reads past the 25
                        // usable payload bytes.
                        int length = Math.Min((int)Msg.header.Length, MyMessage.MAX_PAYLOAD);
                        byte[] data = new byte[length];
                        Marshal.Copy((IntPtr)dptr, data, 0, length);
                        // The length counts UTF-8 bytes, so a multi-byte character gives one char.
                        ret_str = Encoding.UTF8.GetString(data, 0, data.Length);
                    }
                    break;
                case (int)PayloadType.P_BYTE:
                    fixed (byte* dptr = Msg.data)
                    {
                        byte i;
                    i = *dptr;

                    ret_str = i.ToString();
                    }
                    break;
                case (int)PayloadType.P_INT16:
                    fixed (byte* dptr = Msg.data)
                        {
                        Int16 i;
                        // The unchecked cast wraps the 0..65535 sum into signed range, so bytes FF
                        // FF give -1.
                        i = (Int16)((*(dptr + 1)) * 0x100 + (*dptr));
                        ret_str = i.ToString();
                    }
                    break;
                case (int)PayloadType.P_UINT16:
                    fixed (byte* dptr = Msg.data)
                    {
                        UInt16 i;
                        i = (UInt16)((*(dptr + 1) << 8)+ *dptr);
                        ret_str = i.ToString();
                    }
                    break;
                case (int)PayloadType.P_ULONG32:
                    fixed (byte* dptr = Msg.data)
                    {
                        // Little-endian: bytes 01 00 00 00 read as 1, and 00 01 00 00 as 256.
                        UInt32 i = ((uint)(*(dptr + 3))<<24) + ((uint)(*(dptr + 2))<<16) + ((uint)(*(dptr + 1))<<8) + (*dptr);
                        ret_str = i.ToString();
                    }
                    break;
                case (int)PayloadType.P_LONG32:
                    fixed (byte* dptr = Msg.data)
                    {
                        // Byte 3 shifted by 24 lands in the sign bit of the int, so values at or
                        // above 0x80 in that byte read as negative, e.g. FF FF FF FF -> -1.
                        Int32 i = ((*(dptr + 3)) << 24) + ((*(dptr + 2)) << 16) + ((*(dptr + 1)) << 8) + (*dptr);
                        ret_str = i.ToString();
                    }
                    break;
                case (int)PayloadType.P_FLOAT32:
                    fixed (byte* dptr = Msg.data)
                    {
                        // Length comes from the 5-bit header field, so it is at most 31 and is
                        // clamped to MAX_PAYLOAD (25).
                        int length = Math.Min((int)Msg.header.Length, MyMessage.MAX_PAYLOAD);
                        byte[] data = new byte[length];
                        Marshal.Copy((IntPtr)dptr, data, 0, length);

                        float[] f1 = new float[1];

                        // Reads the first 4 bytes as a float in machine byte order; this throws if
                        // Length is below 4, since data is shorter than the copy.
                        Buffer.BlockCopy(data, 0, f1, 0, 4);


                        byte precision = *(dptr + 4);
                        string format = "n" + precision.ToString();


                        ret_str = f1[0].ToString(format);
                    }
                    break;
            }
            return ret_str;
        }

        /// <summary>
        /// Each Set overwrites Length and PayloadType in the header and returns this, so calls can
        /// be chained.
        /// </summary>
        public unsafe MyMessage Set(byte value)
        {
            Msg.header.Length = 1;
            Msg.header.PayloadType = (int)PayloadType.P_BYTE;
            fixed (byte* ptr = Msg.data) {
                *ptr = value;
            }
            return this;
        }

        //send string
        public unsafe MyMessage Set(string value)
        {
            // Throws on a null value; length is capped at MAX_PAYLOAD (25).
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Msg.header.Length = (byte)Math.Min(bytes.Length, MyMessage.MAX_PAYLOAD);
            Msg.header.PayloadType = (int)PayloadType.P_STRING;
            fixed (byte* ptr = Msg.data)
            {
                for (byte i = 0; i < Msg.header.Length; i++)
                {
                    // The text goes as UTF-8; one longer than 25 bytes is truncated.
                    ptr[i] = bytes[i];
                }
                // Zero-fills the rest of the buffer including the extra byte, so a shorter string
                // leaves no stale bytes and the payload stays null-terminated.
                for (byte i = Msg.header.Length; i < MyMessage.MAX_PAYLOAD + 1; i++)
                {
                    ptr[i] = 0;
                }
            }
            return this;
        }

        /// <summary>
        /// Stores the value little-endian: 0x12345678 is written as 78 56 34 12.
        /// </summary>
        public unsafe MyMessage Set(UInt32 value)
        {
            Msg.header.Length = 4;
            Msg.header.PayloadType = (int)PayloadType.P_ULONG32;
            fixed (byte* ptr = Msg.data)
            {
                    *(ptr) = (byte)(value & 0xFF);
                    *(ptr + 1) = (byte)((value >> 8) & 0xFF);
                    *(ptr + 2) = (byte)((value >> 16) & 0xFF);
                    *(ptr + 3) = (byte)((value >> 24) & 0xFF);
            }
            return this;
        }

    #endregion

    #region enums
        //Command classes
        public enum CommandType
        {
            C_PRESENTATION,
            C_SET,
            C_REQ,
            C_INTERNAL,
            C_STREAM
        };

        public enum DataType
        {
            V_TEMP,
            V_HUM,
            V_LIGHT,
            V_DIMMER,
            V_PRESSURE,
            V_FORECAST,
            V_RAIN,
            V_RAINRATE,
            V_WIND,
            V_GUST,
            V_DIRECTION,
            V_UV,
            V_WEIGHT,
            V_DISTANCE,
            V_IMPEDANCE,
            V_ARMED,
            V_TRIPPED,
            V_WATT,
            V_KWH,
            V_SCENE_ON,
            V_SCENE_OFF,
            V_HEATER,
            V_HEATER_SW,
            V_LIGHT_LEVEL,          // Light level
            V_VAR1,                  // Custom Var1
            V_VAR2,                  // Custom Var2
            V_VAR3,                  // Custom Var3
            V_VAR4,                  // Custom Var4
            V_VAR5,                  // Custom Var5
            V_UP,                  // Cover up command
            V_DOWN,                  // Cover down command
            V_STOP,                  // Cover stop command
            V_IR_SEND,              // Send out an IR-command
            V_IR_RECEIVE,          // This message contains a received IR-command
            V_FLOW,					// Flow of water (in meter)
            V_VOLUME,				// Water volume
            V_LOCK_STATUS,          // Lock status (1=Locked, 0=Unlocked)
            V_DUST_LEVEL,			// Amount of dust
            V_VOLTAGE,				// Voltage level
            V_CURRENT,              // Current level
        };

        public enum InternalType
        {
            I_BATTERY_LEVEL,        //	Use this to report the battery level (in percent 0-100).
            I_TIME,                 //	Sensors can request the current time from the Controller using this message. 
                                    // The time will be reported as the seconds since 1970
            I_VERSION,              //	Used to request gateway version from GW when connected. These messages can be used for measure link quality
            I_ID_REQUEST,           //	Use this to request a unique node id from the controller.
            I_ID_RESPONSE,			//  Id response back to sensor. Payload contains sensor id.
            I_INCLUSION_MODE,       //	Start/stop inclusion mode of the Controller (1=start, 0=stop).
            I_CONFIG,               //	Config request from node. Reply with (M)etric or (I)mperia.
            I_PING,					// When a sensor starts up, it broadcast a search request to all neighbor nodes. 
                                    // They nodes will then see level of routing necessary for getting to gateway. 
            I_PING_ACK,				// Reply message type to I_PING and I_REGISTRATION_REQUEST
            I_LOG_MESSAGE,          // Sent by the gateway to the Controller to trace-log a message
            I_CHILDREN,				// A message that can be used to transfer child sensors (from EEPROM routing table) of a repeating node.
            I_SKETCH_NAME,			// Optional sketch name that can be used to identify sensor in the Controller GUI
            I_SKETCH_VERSION,		// Optional sketch version that can be reported to keep track of the version of sensor in the Controller GUI.
            I_REBOOT,				// Used by OTA firmware updates. Request for node to reboot.
        };

        /// <summary>
        /// The numeric order must match the 3-bit PayloadType field on the wire; reordering these
        /// entries changes how every payload is decoded.
        /// </summary>
        public enum PayloadType
        {
            P_STRING,
            P_BYTE,
            P_INT16,
            P_UINT16,
            P_LONG32,
            P_ULONG32,
            P_CUSTOM,
            P_FLOAT32
        };

        public enum SensorType
        {
            S_DOOR,
            S_MOTION,
            S_SMOKE,
            S_LIGHT,
            S_DIMMER,
            S_COVER,                //Window covers or shades
            S_TEMP,
            S_HUM,
            S_BARO,
            S_WIND,
            S_RAIN,
            S_UV,
            S_WEIGHT,
            S_POWER,
            S_HEATER,
            S_DISTANCE,
            S_LIGHT_LEVEL,
            S_ARDUINO_NODE,          //Arduino node device
            S_ARDUINO_REPEATER_NODE,//Arduino repeating node device
            S_LOCK,                  //Lock device
            S_IR,                    // Track IR signals
            S_WATER,                // Water meter
            S_AIR_QUALITY,			// Air quality sensor e.g. MQ-2
            S_CUSTOM,               // Custom sensor
            S_DUST,					// Dust sensor
            S_SCENE_CONTROLLER,	    // mySensors Scene controller
        };


        public enum StreamType
        {
	        ST_FIRMWARE_CONFIG_REQUEST,  // Request to get firmware type, version etc
	        ST_FIRMWARE_CONFIG_RESPONSE, // Response on ST_FIRMWARE_CONFIG_REQUEST
	        ST_FIRMWARE_REQUEST,	     // Request for (part a of) firmware
	        ST_FIRMWARE_RESPONSE,        // Response on ST_FIRMWARE_REQUEST 
            ST_SOUND,					 // Sound file stream
            ST_IMAGE,					 // Image file stream
        };




        #endregion
    }
}
