// Stand-in for the home-automation server's driver API (namespace GenericDriver): the server is a
// closed host program and is not here. Only the members that the drivers and programs call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GenericDriver
{
    public class DriverPropertyChangedData
    {
        public string Domain { get; set; }
        public string Address { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }

    public class DriverBase
    {
        public virtual string Domain { get { return string.Empty; } }

        public virtual void addToSendQueue(DriverPropertyChangedData sendVal)
        {
        }
    }

    /// <summary>
    /// What the host calls on a driver; the typed commands reach its other public methods by name.
    /// </summary>
    public interface DriverInterface
    {
        event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;
        string Domain { get; }
        void LoadConfig();
        void addToSendQueue(DriverPropertyChangedData sendVal);
    }

    /// <summary>
    /// A list guarded by a lock; foreach walks a copy taken under the lock.
    /// </summary>
    public class LockedList<T> : IEnumerable<T>
    {
        private readonly List<T> list = new List<T>();

        public int Count { get { lock (list) return list.Count; } }

        public T this[int index] { get { lock (list) return list[index]; } }

        public void Add(T item) { lock (list) list.Add(item); }

        public bool Remove(T item) { lock (list) return list.Remove(item); }

        public void Clear() { lock (list) list.Clear(); }

        public IEnumerator<T> GetEnumerator() { lock (list) return list.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ModuleParameter
    {
        public string Name { get; set; }
        public string Value { get; set; } = string.Empty;

        public decimal DecimalValue
        {
            get
            {
                decimal.TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value);
                return value;
            }
        }
    }

    public class Module
    {
        /// <summary>
        /// The ESP8266 node presents its type as one byte, and its driver tests that value under
        /// two names, so each lower-case name is the same value as the upper-case one beside it.
        /// </summary>
        public enum DeviceTypes
        {
            generic,
            SENSOR_BINARY, binary = SENSOR_BINARY,
            SENSOR_CONTACT, relay = SENSOR_CONTACT,
            SENSOR_DOOR_STATUS, door = SENSOR_DOOR_STATUS,
            SENSOR_ANALOG, analog = SENSOR_ANALOG,
            ANALOG_SENSOR, rgb = ANALOG_SENSOR,
            SENSOR_TEMP, temperature = SENSOR_TEMP,
            THERMOSTAT, thermostat = THERMOSTAT,
            SENSOR_HUMIDITY, humidity = SENSOR_HUMIDITY,
            MULTILEVEL_SENSOR, hygrometer = MULTILEVEL_SENSOR,
            SENSOR_BARO, barometer = SENSOR_BARO,
            SENSOR_LEAK, leak = SENSOR_LEAK,
            SENSOR_LIGHT, light = SENSOR_LIGHT,
            DIMMER, dimmer = DIMMER,
            CURTAIN, shade = CURTAIN,
            SENSOR_DIST, distance = SENSOR_DIST,
            SENSOR_DUST, dust = SENSOR_DUST,
            SENSOR_POWER, power = SENSOR_POWER,
            SENSOR_WATER, waterflow = SENSOR_WATER,
            SENSOR_UV, uv = SENSOR_UV,
            UNKNOWN, D19046, DRCMR102, DRCMR402, DRCMS303, DRCMS304, DRCMS501, DRCMS502, DRCMSCover,
            DRCMSDistance, DRCMSDustLevel, DRCMSHumidity, DRCMSLeakDetector, DRCMSLightLevel,
            DRCMSMotionSensor, DRCMSPower, DRCMSPressure, DRCMSTemperature, DRCMSUVIndex, DRCMSWaterFlow
        }

        public string Domain { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public DeviceTypes DeviceType { get; set; }
        public List<ModuleParameter> Properties { get; set; } = new List<ModuleParameter>();

        public ModuleParameter FindProperty(string name)
        {
            return Properties.Find(p => p.Name == name);
        }
    }

    /// <summary>
    /// The server's module list, kept in config/Modules.json beside the drivers' settings and read
    /// back at start.
    /// </summary>
    public class Modules
    {
        private static readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "Modules.json");

        public static Modules Instance { get; } = new Modules();

        public List<Module> ModuleList { get; }

        private Modules()
        {
            ModuleList = File.Exists(file) ? JsonSerializer.Deserialize<List<Module>>(File.ReadAllText(file)) : new List<Module>();
        }

        public void Add(Module module)
        {
            lock (ModuleList) ModuleList.Add(module);
        }

        public void SaveModules()
        {
            lock (ModuleList) File.WriteAllText(file, JsonSerializer.Serialize(ModuleList));
        }
    }
}
