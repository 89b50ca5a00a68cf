/*
 * Identifies one sensor by its node id and sensor id.
 */
using GenericDriver;

namespace Esp8266Driver
{
    public class Sensor
    {
        public ushort NodeId { set; get; }
        public byte SensorId { set; get; }
    }
}
