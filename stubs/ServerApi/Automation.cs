// Stand-in for the home-automation server's program API (namespaces EasyIoT.*): the base class of
// the automation programs and the helpers that the host hands each of them.
using System;
using System.Collections.Generic;
using EasyIoT.Common;
using EasyIoT.Driver;
using EasyIoT.EasyIoTServer;
using EasyIoT.Engine;
using GenericDriver;

namespace EasyIoT.Automation
{
    public class ProgramBase
    {
        public EventHelper EventHelper { get; set; }
        public DriverHelper DriverHelper { get; set; }
        public ModuleHelper ModuleHelper { get; set; }
        public Program Program { get; set; }
    }
}

namespace EasyIoT.Engine
{
    public class EventHelper
    {
        private readonly List<Func<object, Module, DriverPropertyChangedData, bool>> handlers;

        /// <param name="handlers">the host's list, whose handlers it calls after every module change</param>
        public EventHelper(List<Func<object, Module, DriverPropertyChangedData, bool>> handlers)
        {
            this.handlers = handlers;
        }

        public void ModuleChangedHandler(Func<object, Module, DriverPropertyChangedData, bool> handler)
        {
            lock (handlers) handlers.Add(handler);
        }
    }
}

namespace EasyIoT.Driver
{
    public class DriverHelper
    {
        private readonly Action<DriverPropertyChangedData> change;

        /// <param name="change">the host's change path</param>
        public DriverHelper(Action<DriverPropertyChangedData> change)
        {
            this.change = change;
        }

        /// <summary>
        /// ControlOn and ControlOff set the module's Sensor.DigitalValue to "1" and "0".
        /// </summary>
        public void ProcessCommad(string domain, string address, string command, string value)
        {
            if (command == "ControlOn" || command == "ControlOff")
            {
                change(new DriverPropertyChangedData { Domain = domain, Address = address, Property = "Sensor.DigitalValue", Value = command == "ControlOn" ? "1" : "0" });
            }
        }
    }
}

namespace EasyIoT.Common
{
    public class ModuleHelper
    {
        public ModuleParameter GetProperty(string domain, string address, string property)
        {
            Module module = Modules.Instance.ModuleList.Find(m => m.Domain == domain && m.Address == address);
            return module == null ? null : module.FindProperty(property);
        }
    }
}

namespace EasyIoT.EasyIoTServer
{
    public class Program
    {
        public int ProgramId { get; set; }
    }
}
