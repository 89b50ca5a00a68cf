/*
 * Declares P/Invoke bindings to the native library librf24-bcm, with one static extern method per
 * exported CSharp_ entry point. The runtime loads the library by this name, adding the platform
 * prefix and suffix, for example .so on Linux. new_RF24_2 returns an IntPtr that every other
 * method here takes as its first argument, so it must be obtained first. delete_RF24 takes the
 * same pointer and is declared last.
 */
using System;
using System.Runtime.InteropServices;

namespace MySensorsDriver
{
    /// <summary>
    /// Holds no fields or state; callers keep the native pointer and pass it into each call.
    /// </summary>
    unsafe public class RF24_wrap
    {
        /// <summary>
        /// The managed side does no check on the returned pointer; it is handed to the later calls
        /// exactly as returned.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_new_RF24_2")]
        public static extern System.IntPtr new_RF24_2(byte _cepin, byte _cspin, uint spispeed);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_begin")]
        public static extern void RF24_begin(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_startListening")]
        public static extern void RF24_startListening(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_stopListening")]
        public static extern void RF24_stopListening(System.IntPtr jarg1);

        /// <summary>
        /// The byte array is marshalled as a pointer to its first element, and jarg3 is a separate
        /// byte count. The bool return uses the default four-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_write_1")]
        public static extern bool RF24_write_1(System.IntPtr jarg1, byte[] jarg2, byte jarg3, bool multicast);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_available_0")]
        public static extern bool RF24_available_0(System.IntPtr jarg1);

        /// <summary>
        /// The native code writes straight into the caller's array, so the caller must supply an
        /// array of at least jarg3 bytes.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_read")]
        public static extern void RF24_read(System.IntPtr jarg1, byte[] jarg2, byte jarg3);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_openWritingPipe")]
        public static extern void RF24_openWritingPipe(System.IntPtr jarg1, long jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_openReadingPipe")]
        public static extern void RF24_openReadingPipe(System.IntPtr jarg1, byte jarg2, long jarg3);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_closeReadingPipe")]
        public static extern void RF24_closeReadingPipe(System.IntPtr jarg1, byte jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setRetries")]
        public static extern void RF24_setRetries(System.IntPtr jarg1, byte jarg2, byte jarg3);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setChannel")]
        public static extern void RF24_setChannel(System.IntPtr jarg1, byte jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_getDynamicPayloadSize")]
        public static extern byte RF24_getDynamicPayloadSize(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_enableAckPayload")]
        public static extern void RF24_enableAckPayload(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_enableDynamicPayloads")]
        public static extern void RF24_enableDynamicPayloads(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_isPVariant")]
        public static extern bool RF24_isPVariant(System.IntPtr jarg1);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setAutoAck_0")]
        public static extern void RF24_setAutoAck_0(System.IntPtr jarg1, bool jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setAutoAck_1")]
        public static extern void RF24_setAutoAck_1(System.IntPtr jarg1, byte jarg2, bool jarg3);

        /// <summary>
        /// The level, the rate and the CRC length below are passed as plain ints with no managed
        /// enum, so the values must match what the native side expects.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setPALevel")]
        public static extern void RF24_setPALevel(System.IntPtr jarg1, int jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setDataRate")]
        public static extern bool RF24_setDataRate(System.IntPtr jarg1, int jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_setCRCLength")]
        public static extern void RF24_setCRCLength(System.IntPtr jarg1, int jarg2);

        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_printDetails")]
        public static extern void RF24_printDetails(System.IntPtr jarg1);

        /// <summary>
        /// ref byte passes the address of the caller's variable, so the native call can write a
        /// value back into it.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_available_1")]
        public static extern bool RF24_available_1(System.IntPtr jarg1, ref byte jarg2);

        /// <summary>
        /// jarg3 is also passed by reference, which gives the native code the address of a single
        /// managed byte.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_writeAckPayload")]
        public static extern void RF24_writeAckPayload(System.IntPtr jarg1, byte jarg2, ref byte jarg3, byte jarg4);
        [DllImport("librf24-bcm", EntryPoint = "CSharp_RF24_testCarrier")]
        public static extern bool RF24_testCarrier(System.IntPtr jarg1);

        /// <summary>
        /// Takes the same pointer as the other calls.
        /// </summary>
        [DllImport("librf24-bcm", EntryPoint = "CSharp_delete_RF24")]
        public static extern void delete_RF24(System.IntPtr jarg1);
    }


}
