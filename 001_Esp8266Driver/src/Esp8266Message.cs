/*
 * Builds, decodes and checks binary sensor messages held in a fixed 128-byte frame: a 9-byte
 * header followed by a payload area of up to 119 bytes. Raw bytes enter through Bytemsg and
 * ByteArrayToMessage, which copy them into Msg, and leave through MessageToByteArray. The Set
 * overloads write a typed payload into Msg and stamp an 8-bit CRC straight away. IsCRCOk and
 * getMessageString read Msg back, and both rely on PayloadLength to clamp the header length to the
 * payload area. MessageStruct overlays the header, the payload and the whole frame at explicit
 * offsets, so pointer code can reach the same bytes three ways.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Esp8266Driver
{
    /// <summary>
    /// All Constants and Record Structures for Esp8266Message
    /// </summary>
    public class Esp8266Message
    {
        // Constants 
        public const byte START_MSG = 104; 
        public const byte PROTOCOL_VERSION = 2; 
 
        /// <summary>
        /// node id of the pi
        /// </summary>
        public const ushort ROUTER_NODE_ID = 0;

        /// <summary>
        /// Max payload size minus header size minus CRC byte
        /// </summary>
        public const int MAX_MESSAGE_LENGTH = 127; 

        /// <summary>
        /// header length
        /// </summary>
        public const byte HEADER_SIZE = 9; 
        
        /// <summary>
        /// node sensor id
        /// </summary>
        public const byte NODE_SENSOR_ID = 255; 
        
        // => To APP: This is used to request destination to be set automatically by the routing logic. 
        public const ushort AUTO = 65535;

        /// <summary>
        /// structured message
        /// </summary>
        public MessageStruct Msg;

        /// <summary>
        /// raw message bytes
        /// </summary>
        public byte[] Bytemsg = new byte[128];

        /// <summary>
        /// Leaves Msg all zeros and Bytemsg as 128 zero bytes, so a new message has command 0,
        /// payload type P_STRING and length 0 until a caller fills it.
        /// </summary>
        public Esp8266Message()
        {
        }

        /// <summary>
        /// Decodes the raw bytes into the message structure
        /// </summary>
        public void ByteArrayToMessage()
        {
            // Pinning stops the garbage collector from moving Bytemsg while its address is in use;
            // the 128-byte buffer matches the size of MessageStruct, so the whole frame is copied
            // into Msg.
            GCHandle handle = GCHandle.Alloc(Bytemsg, GCHandleType.Pinned);
            Msg = (MessageStruct)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(MessageStruct));
            // PtrToStructure has already copied the bytes, so Msg keeps its values after the pin
            // is released, and later changes to Bytemsg do not reach it.
            handle.Free();
        }

        /// <summary>
        /// Encodes the message structure into raw bytes
        /// </summary>
        public byte[] MessageToByteArray()
        {
            // Marshal.SizeOf follows the explicit layout and gives the full 128-byte frame
            // whatever the header length, so payload bytes beyond Length are returned as they
            // stand in Msg.
            int size = Marshal.SizeOf(Msg);
            byte[] bytes = new byte[size];
            // StructureToPtr needs a pointer target, so the struct passes through unmanaged
            // memory; the block is freed before returning, leaving only the managed copy.
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(Msg, buffer, true);
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }

        /// <summary>
        /// Each Set overload writes only the length, the payload type, the payload and the CRC.
        /// Every other header field (start, version, sender, command, type, sensor) must be set
        /// first, because the CRC covers the header as it stands here and any later header change
        /// makes IsCRCOk fail. Returns this so calls can chain.
        /// </summary>
        public unsafe Esp8266Message Set(byte value)
        {
            Msg.header.Length = 1;
            Msg.header.PayloadType = (byte)PayloadType.P_BYTE;
            // The payload struct declares a single byte, so its address serves as the start of the
            // 119-byte payload area that ptr indexes into.
            fixed (byte* ptr = &Msg.data.FixedElementField)
            {
                ptr[0] = value;
            }
            // For this one-byte payload the CRC covers 10 bytes: the 9 header bytes, with the CRC
            // byte counted as zero, and then the value.
            Msg.header.Crc = crc8Message(Msg);
            return this;
        }

        public unsafe Esp8266Message Set(ushort value)
        {
            Msg.header.Length = 2;
            Msg.header.PayloadType = (byte)PayloadType.P_UINT16;
            fixed (byte* ptr = &Msg.data.FixedElementField)
            {
                // Stored least significant byte first: 0x1234 becomes 0x34 then 0x12, the order
                // that getMessageString reassembles for P_UINT16.
                ptr[0] = (byte)(value & 0xFF);
                ptr[1] = (byte)((value >> 8) & 0xFF);
            }
            Msg.header.Crc = crc8Message(Msg);
            return this;
        }

        public unsafe Esp8266Message Set(string value)
        {
            // A null value throws from GetBytes before Msg is changed.
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // Text longer than the payload area is cut to its first 119 UTF-8 bytes; the length
            // byte counts bytes, not characters, so "é" gives length 2.
            Msg.header.Length = (byte)(bytes.Length > 119 ? 119 : bytes.Length);
            Msg.header.PayloadType = (byte)PayloadType.P_STRING;
            fixed (byte* ptr = &Msg.data.FixedElementField)
            {
                for (byte i = 0; i < Msg.header.Length; i++)
                {
                    // The text goes as UTF-8, which getMessageString decodes.
                    ptr[i] = bytes[i];
                }
                // Zeroing the rest of the payload area leaves no bytes from an earlier, longer
                // payload in Msg, which matters because MessageToByteArray returns the full frame.
                for (byte i = Msg.header.Length; i < 119; i++)
                {
                    ptr[i] = 0;
                }
            }
            Msg.header.Crc = crc8Message(Msg);
            return this;
        }

        public unsafe Esp8266Message Set(uint value)
        {
            Msg.header.Length = 4;
            Msg.header.PayloadType = (byte)PayloadType.P_ULONG32;
            fixed (byte* ptr = &Msg.data.FixedElementField)
            {
                // Least significant byte first, so 0x01020304 is stored as 04 03 02 01.
                ptr[0] = (byte)(value & 0xFFu);
                ptr[1] = (byte)((value >> 8) & 0xFFu);
                ptr[2] = (byte)((value >> 16) & 0xFFu);
                ptr[3] = (byte)((value >> 24) & 0xFFu);
            }
            Msg.header.Crc = crc8Message(Msg);
            return this;
        }

        /// <summary>
        /// checks the crc of the message
        /// </summary>
        public bool IsCRCOk()
        {
            bool ok = false;
            // The received CRC is kept aside; crc8Message counts the CRC byte as zero, so the
            // stored value is compared with a checksum computed that way.
            byte crc = Msg.Header.Crc;
            // A header length above 119 fails the first test, because PayloadLength would clamp it
            // to 119; only lengths that fit the payload area and match the checksum pass.
            if (Msg.Header.Length == PayloadLength(Msg.Header.Length) && crc == crc8Message(Msg))
            {
                ok = true;
            }
            Msg.header.Crc = crc;
            return ok;
        }

        /// <summary>
        /// returns the payload as string
        /// </summary>
        public unsafe string getMessageString()
        {
            // Returned unchanged for P_CUSTOM and for any payload type the switch does not list.
            string result = "unsuported";
            HeaderStruct header = Msg.Header;
            switch (header.PayloadType)
            {
                case (byte)PayloadType.P_STRING:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        // Clamped to 119 so a corrupt length byte cannot copy past the end of the
                        // payload area.
                        int textLength = PayloadLength(Msg.header.Length);
                        // The length counts UTF-8 bytes, so a multi-byte character gives one char.
                        byte[] bytes = new byte[textLength];
                        Marshal.Copy((IntPtr)ptr, bytes, 0, textLength);
                        result = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    }
                    break;
                case (byte)PayloadType.P_BYTE:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        byte byteValue = ptr[0];
                        result = byteValue.ToString();
                    }
                    break;
                case (byte)PayloadType.P_INT16:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        // The two bytes form a little-endian 16-bit value read as signed: bytes FE
                        // FF give 0xFFFE, printed as -2.
                        result = ((short)((ptr[1] << 8) + ptr[0])).ToString();
                    }
                    break;
                case (byte)PayloadType.P_UINT16:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        ushort ushortValue = (ushort)((ushort)(ptr[1] << 8) + ptr[0]);
                        result = ushortValue.ToString();
                    }
                    break;
                case (byte)PayloadType.P_ULONG32:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        // Each byte is widened to uint before shifting, so a top byte of 0x80 or
                        // more yields a large positive number.
                        uint uintValue = ((uint)ptr[3] << 24) + ((uint)ptr[2] << 16) + ((uint)ptr[1] << 8) + ptr[0];
                        result = uintValue.ToString();
                    }
                    break;
                case (byte)PayloadType.P_LONG32:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        // Shifting the top byte into bit 31 makes the int negative when that
                        // byte's high bit is set, so FF FF FF FF prints as -1.
                        int intValue = (ptr[3] << 24) + (ptr[2] << 16) + (ptr[1] << 8) + ptr[0];
                        result = intValue.ToString();
                    }
                    break;
                case (byte)PayloadType.P_FLOAT32:
                    fixed (byte* ptr = &Msg.data.FixedElementField)
                    {
                        // The first four payload bytes become the float in the machine's byte
                        // order, and the fifth byte, read below, gives the number of decimal
                        // places.
                        int floatLength = PayloadLength(Msg.header.Length);
                        byte[] bytes = new byte[floatLength];
                        Marshal.Copy((IntPtr)ptr, bytes, 0, floatLength);
                        float[] floats = new float[1];
                        Buffer.BlockCopy(bytes, 0, floats, 0, 4);
                        byte precision = ptr[4];
                        // With precision 2 the format is "n2", so 1234.5 prints with two decimals
                        // and group separators, such as 1,234.50; separators follow the current
                        // culture.
                        string format = "n" + precision.ToString();
                        result = floats[0].ToString(format);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// calculates the crc8 of header and payload
        /// </summary>
        private unsafe byte crc8Message(MessageStruct tmpmsg)
        {
            // Works on tmpmsg, a copy passed by value, so clearing its CRC byte below leaves Msg
            // untouched. Bytes are fed least significant bit first.
            byte crc = 0;
            // At most 119 + 9 = 128, which still fits the byte counter; a one-byte payload gives
            // 10.
            byte length = (byte)(PayloadLength(tmpmsg.Header.Length) + HEADER_SIZE);
            tmpmsg.header.Crc = 0;
            for (byte i = 0; i != length; i++)
            {
                // dataall covers the whole frame from offset 0, so i walks header bytes 0 to 8 and
                // then the payload bytes.
                byte current = (&tmpmsg.dataall.FixedElementField)[i];
                byte bits = 8;
                do
                {
                    // Taken together, the XOR with 0x18, the right shift and the setting of bit 7
                    // equal a right shift followed by an XOR with 0x8C. 0x8C is the bit-reversed
                    // form of the CRC-8 polynomial 0x31, that is x^8 + x^5 + x^4 + 1.
                    byte mix = (byte)((crc ^ current) & 1);
                    if (mix == 1)
                    {
                        crc ^= 0x18;
                    }
                    crc = (byte)((crc >> 1) & 0x7F);
                    if (mix == 1)
                    {
                        crc |= 0x80;
                    }
                    current >>= 1;
                    bits--;
                } while (bits > 0);
            }
            return crc;
        }

        /// <summary>
        /// limits a header length to the size of the payload buffer
        /// </summary>
        private static int PayloadLength(byte length)
        {
            // The cap is 128 - 9 = 119 bytes: a length byte of 200 yields 119, while 5 stays 5.
            return Math.Min((int)length, MAX_MESSAGE_LENGTH + 1 - HEADER_SIZE);
        }

        #region CommandType
        /// <summary>
        /// The values fit the 3-bit Command field of the header.
        /// </summary>
        public enum Command
        {
            C_PRESENTATION = 0, 
            C_SET = 1, 
            C_REQ = 2, 
            C_INTERNAL = 3
        };
        #endregion

        #region DataType 
        public enum DataType { 
            V_UNDEFINED = 0, 
            V_DIGITAL_VALUE = 1, 
            V_DOOR = 2, 
            V_TEMP = 3, 
            V_HUM = 4, 
            V_PRESSURE = 5, 
            V_FORECAST = 6, 
            V_ANALOG_VALUE = 7, 
            V_DIMMER = 8, 
            V_LIGHT_LEVEL = 9, 
            V_LEAK = 10, 
            V_DISTANCE = 11, 
            V_DUST_LEVEL = 12, 
            V_POWER = 13, 
            V_POWER_PER_TIME = 14, 
            V_FLOW = 15, 
            V_VOLUME = 16, 
            V_UV = 17, 
            V_UP = 18, 
            V_DOWN = 19, 
            V_STOP = 20, 
            V_COVER_LEVEL = 21,
        };
        #endregion

        #region PayloadType 
        /// <summary>
        /// Stored in the top three bits of the header's shared byte, which is why the values stop
        /// at 7; getMessageString decodes every one except P_CUSTOM.
        /// </summary>
        public enum PayloadType { 
            P_STRING = 0, 
            P_BYTE = 1, 
            P_INT16 = 2, 
            P_UINT16 = 3, 
            P_LONG32 = 4, 
            P_ULONG32 = 5, 
            P_CUSTOM = 6, 
            P_FLOAT32 = 7
        };
        #endregion

        #region Internal Types
        public enum Internal { 
            I_ID_REQUEST = 0, 
            I_ID_RESPONSE = 1, 
            I_PING = 2, 
            I_PING_RESPONSE = 3, 
            I_BATTERY_LEVEL = 4, 
            I_TIME = 5

        };
        #endregion
        #region Structures
        
        

        /// <summary>
        /// header structure
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1,Size=9)]
        public struct HeaderStruct
        {
            /// <summary>
            /// start
            /// </summary>
            [FieldOffset(0)]
            byte start;
            /// <summary>
            /// version
            /// </summary>
            [FieldOffset(1)]
            byte version;
            /// <summary>
            /// Senderhigh
            /// </summary>
            [FieldOffset(2)]
            byte senderH;
            /// <summary>
            /// Senderlow
            /// </summary>
            [FieldOffset(3)]
            byte senderL;
            /// <summary>
            /// command_ack
            /// </summary>
            [FieldOffset(4)]
            byte command_ack_payloadtype;
            /// <summary>
            /// inner type
            /// </summary>
            [FieldOffset(5)]
            byte type;
            /// <summary>
            /// Sensor
            /// </summary>
            [FieldOffset(6)]
            byte sensor;
            /// <summary>
            /// length
            /// </summary>
            [FieldOffset(7)]
            byte length;
            /// <summary>
            /// crc
            /// </summary>
            [FieldOffset(8)]
            byte crc;

            /// <summary>
            /// start
            /// </summary>
            public byte Start
            {
                get { return start; }
                set { start = value; }
            }

            /// <summary>
            /// version
            /// </summary>
            public byte Version
            {
                get { return version; }
                set { version = value; }
            }

            /// <summary>
            /// Sender: SenderId
            /// </summary>
            public ushort Sender
            {
                // The sender id is stored high byte first at offset 2, unlike the little-endian
                // numeric payloads, so sender 0x0102 is written as 01 02.
                get { return (ushort)((senderH << 8) + senderL); }
                set { 
                    senderH = (byte)((value >> 8) & 0xFF); 
                    senderL = (byte)(value & 0xFF); 
                }
            }

            /// <summary>
            /// Command: 3 Bit
            /// </summary>
            public byte Command
            {
                // The byte at offset 4 holds Command in bits 0 to 2, RequestAck in bit 3, Ack in
                // bit 4 and PayloadType in bits 5 to 7, and each setter changes only its own bits.
                // For example, Command 1, RequestAck 1 and PayloadType 3 give 1 + 8 + 96 = 105.
                get { return (byte)(command_ack_payloadtype & 7); }
                // 248 is 11111000 in binary and clears only the three command bits; a value above
                // 7 is cut to its low three bits.
                set { command_ack_payloadtype = (byte)((command_ack_payloadtype & 248) | (value & 7)); }
            }

            /// <summary>
            /// RequestAck: 1 Bit
            /// </summary>
            public byte RequestAck
            {
                get { return (byte)((command_ack_payloadtype >> 3) & 1); }
                // 247 clears only bit 3 before the new flag is placed there.
                set { command_ack_payloadtype = (byte)((command_ack_payloadtype & 247) | ((value & 1) << 3)); }
            }

            /// <summary>
            /// Ack 1Bit
            /// </summary>
            public byte Ack
            {
                get { return (byte)((command_ack_payloadtype >> 4) & 1); }
                // 239 clears only bit 4 before the new flag is placed there.
                set { command_ack_payloadtype = (byte)((command_ack_payloadtype & 239) | ((value & 1) << 4)); }
            }

            /// <summary>
            /// PayloadType: 3Bit
            /// </summary>
            public byte PayloadType
            {
                get { return (byte)(command_ack_payloadtype >> 5); }
                // 31 keeps bits 0 to 4; the getter needs no mask, because shifting a byte right by
                // 5 leaves only three bits.
                set { command_ack_payloadtype = (byte)((command_ack_payloadtype & 31) | ((value & 7)<<5)); }
            }

            /// <summary>
            /// inner type
            /// </summary>
            public byte Type
            {
                get { return type; }
                set { type = value; }
            }

            /// <summary>
            /// Sensor
            /// </summary>
            public byte Sensor
            {
                get { return sensor; }
                set { sensor = value; }
            }

            /// <summary>
            /// length
            /// </summary>
            public byte Length
            {
                get { return length; }
                set { length = value; }
            }

            /// <summary>
            /// crc
            /// </summary>
            public byte Crc
            {
                get { return crc; }
                set { crc = value; }
            }
        }

        /// <summary>
        /// Message Structure: Explicit and packed so
        /// it can be used for binary coding messages
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = MAX_MESSAGE_LENGTH + 1)]
        public struct MessageStruct
        {

            /// <summary>
            /// header
            /// </summary>
            [FieldOffset(0)]
            public HeaderStruct header;  // Explicit 

            /// <summary>
            /// data: 119 Bytes Data
            /// </summary>
            [FieldOffset(HEADER_SIZE)]
            public payload data;

            /// <summary>
            /// Complete Message
            /// </summary>
            [FieldOffset(0)]
            public message dataall;  // complete message array

            /// <summary>
            /// header get/set
            /// </summary>
            public HeaderStruct Header
            {
                // header, data and dataall overlap: dataall spans all 128 bytes from offset 0 and
                // data starts at offset 9. Because the struct is returned by value, this getter
                // gives a copy, so code that changes header bytes in place writes through the
                // header field, as the Set methods do.
                get { return header; }
                set { header = value; }
            }

            #region UnfixedStructures
            /// <summary>
            /// Structure of payload
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = MAX_MESSAGE_LENGTH + 1 - HEADER_SIZE)]
            [System.Runtime.CompilerServices.UnsafeValueType]
            public unsafe struct payload
            {
                /// <summary>
                /// Allow access via structure and pointer
                /// </summary>
                public byte FixedElementField;
            }
            /// <summary>
            /// Structure of message data
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = MAX_MESSAGE_LENGTH + 1)]
            [System.Runtime.CompilerServices.UnsafeValueType]
            public unsafe struct message
            {
                /// <summary>
                /// Allow access via structure and pointer
                /// </summary>
                public byte FixedElementField;
            }
            #endregion
        }
        #endregion
    }
}
