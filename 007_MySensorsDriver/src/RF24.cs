/*
 * Wraps a native RF24 radio object through RF24_wrap calls. The constructor creates the native
 * object from fixed CE and CS pins and an SPI clock divider, and keeps its handle in _objCPtr.
 * Each public method passes that handle to the matching native function and returns the native
 * result. Dispose and the finalizer delete the native object and clear the handle.
 */
using System;

namespace MySensorsDriver
{
    public class RF24 : GenericDriver.DriverBase, IDisposable
    {
        // The following values for CE pin and CS pin are consistent with Raspberry PI board pinout
        // and the way RF24 library connects to NRF24L01+
        public const byte RPI_V2_GPIO_P1_22 = 25;	// Physical pin 22
        public const byte RPI_V2_GPIO_P1_24 = 8;    // Physical pin 24
        
        // These are the speed values defined for spi->setClockDivider()
        //| Bus Speed     |BCM2835 Divider|Notes          |
        //|:-------------:|:-------------:|:-------------:|
        //| 3.815 MHz     | 64            | RF24_SPEED_4M |	
        //| 7.629 MHz     | 32            | RF24_SPEED_8M |	
        public const uint BCM2835_SPI_SPEED_8MHZ = 32;    // 7.629 MHz

        /// <summary>
        /// Handle of the native object. Dispose deletes it only when it is non-zero, then sets it
        /// to zero.
        /// </summary>
        private IntPtr _objCPtr;

        /// <summary>
        /// setDataRate, setPALevel and setCRCLength cast these values to int. The order therefore
        /// sets the native number, for example RF24_250KBPS is 2 and RF24_PA_MAX is 3.
        /// </summary>
        public enum rf24_datarate_e { RF24_1MBPS = 0, RF24_2MBPS, RF24_250KBPS };
        public enum rf24_crclength_e { RF24_CRC_DISABLED = 0, RF24_CRC_8, RF24_CRC_16 };
        public enum rf24_pa_dbm_e { RF24_PA_MIN=0,RF24_PA_LOW, RF24_PA_HIGH, RF24_PA_MAX, RF24_PA_ERROR };

        /// <summary>
        /// If Dispose was never called, the finalizer frees the native object.
        /// </summary>
        ~RF24()
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            // The lock keeps an explicit call and the finalizer from both deleting the object.
            // Because the handle is zeroed after the first delete, a second call does nothing.
            lock(this)
            {
                if(_objCPtr != IntPtr.Zero)
                {
		            RF24_wrap.delete_RF24(_objCPtr);
                    _objCPtr = IntPtr.Zero;
                }
                GC.SuppressFinalize(this);
            }
        }

        public RF24() : base()
        {
            // Passes GPIO 25 and 8 (physical pins 22 and 24) and divider 32.
            _objCPtr = RF24_wrap.new_RF24_2(RPI_V2_GPIO_P1_22, RPI_V2_GPIO_P1_24, BCM2835_SPI_SPEED_8MHZ);
        }

        public void Begin()
        {
            RF24_wrap.RF24_begin(_objCPtr);
        }
        
        public void startListening()
        {
            RF24_wrap.RF24_startListening(_objCPtr);
        }

        public void stopListening()
        {
            RF24_wrap.RF24_stopListening(_objCPtr);
        }

        public bool write(byte[] buf, byte len, bool multicast)
        {
            // Sends len bytes from buf and returns the native success flag.
            return RF24_wrap.RF24_write_1(_objCPtr, buf, len, multicast);
        }
        
        /// <summary>
        /// Because of "new", this hides the base member rather than overriding it. A call made
        /// through a DriverBase reference reaches the base version, not this one.
        /// </summary>
        public new bool available()
        {
            return RF24_wrap.RF24_available_0(_objCPtr);
        }

        public void read(byte[] buf, byte len)
        {
            RF24_wrap.RF24_read(_objCPtr, buf, len);
        }

        public void openWritingPipe(long address)
        {
            RF24_wrap.RF24_openWritingPipe(_objCPtr, address);
        }

        public void openReadingPipe(byte number, long address)
        {
            RF24_wrap.RF24_openReadingPipe(_objCPtr, number, address);
        }

        public void closeReadingPipe(byte number)
        {
            RF24_wrap.RF24_closeReadingPipe(_objCPtr, number);
        }

        public void setRetries(byte delay, byte count)
        {
            RF24_wrap.RF24_setRetries(_objCPtr, delay, count);
        }

        public void setChannel(byte channel)
        {
            RF24_wrap.RF24_setChannel(_objCPtr, channel);
        }

        public byte getDynamicPayloadSize()
        {
            return RF24_wrap.RF24_getDynamicPayloadSize(_objCPtr);
        }

        public void enableAckPayload()
        {
            RF24_wrap.RF24_enableAckPayload(_objCPtr);
        }

        public void enableDynamicPayloads()
        {
            RF24_wrap.RF24_enableDynamicPayloads(_objCPtr);
        }

        public bool isPVariant()
        {
            return RF24_wrap.RF24_isPVariant(_objCPtr);
        }

        public void setAutoAck(bool enable)
        {
            RF24_wrap.RF24_setAutoAck_0(_objCPtr, enable);
        }

        public void setAutoAck(byte pipe, bool enable)
        {
            RF24_wrap.RF24_setAutoAck_1(_objCPtr, pipe, enable);
        }

        public void setPALevel(rf24_pa_dbm_e level)
        {
            RF24_wrap.RF24_setPALevel(_objCPtr, (int)level);
        }

        public bool setDataRate(rf24_datarate_e speed)
        {
            return RF24_wrap.RF24_setDataRate(_objCPtr, (int)speed);
        }

        public void setCRCLength(rf24_crclength_e length)
        {
            RF24_wrap.RF24_setCRCLength(_objCPtr, (int)length);
        }

        public void printDetails()
        {
            RF24_wrap.RF24_printDetails(_objCPtr);
        }
        
        public bool available(ref byte pipe_num)
        {
            // The native call writes the pipe number into pipe_num.
            return RF24_wrap.RF24_available_1(_objCPtr, ref pipe_num);
        }

        public void writeAckPayload(byte pipe, ref byte buf, byte len)
        {
            // The single byte is passed by reference, so the native call gets its address.
            RF24_wrap.RF24_writeAckPayload(_objCPtr, pipe, ref buf, len);
        }

        public bool testCarrier()
        {
             return RF24_wrap.RF24_testCarrier(_objCPtr);
        }

    }
}
