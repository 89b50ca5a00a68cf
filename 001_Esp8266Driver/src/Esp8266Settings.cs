/*
 * Serializable settings: DebugMode turns on the driver's debug logging; Port is stored here.
 */
namespace Esp8266Driver
{
    [System.Serializable]
    public class Esp8266Settings
    {
        public bool DebugMode { set; get; }
        public int Port { set; get; }
        public Esp8266Settings()
        {
        }
    }
}
