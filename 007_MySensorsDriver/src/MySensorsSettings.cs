/*
 * Serializable radio driver settings: channel, debug flag, child node table, base radio ID, data
 * rate and power level.
 */
using System;
using System.Xml.Serialization;

namespace MySensorsDriver
{
    [Serializable()]
    public class MySensorsSettings
    {
        public byte Channel { get; set; }
        public bool DebugMode { get; set; }

        /// <summary>
        /// The XML holds the table as one hex string.
        /// </summary>
        [XmlElement(DataType = "hexBinary", Type = typeof(byte[]))]
        public byte[] ChildNodeTable { get; set; }
   
        public long BaseRadioId { get; set; }

        public RF24.rf24_datarate_e DataRate { get; set; }
        public RF24.rf24_pa_dbm_e PowerAmplifierLevel { get; set; }
    }
}
