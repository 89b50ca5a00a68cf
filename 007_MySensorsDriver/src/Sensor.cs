/*
 * Holds a node ID and sensor ID, both bytes.
 */
namespace MySensorsDriver
{
    public class Sensor 
    {
        public byte NodeId { get; set; }
        public byte SensorId { get; set; }

        public Sensor()
        {
        }
    }
}
