// Stand-in for the home-automation server (a closed host program, not rebuilt here): it loads the
// drivers and automation programs from the assemblies beside it, keeps the modules, runs the
// change handlers and takes typed commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EasyIoT.Automation;
using EasyIoT.Common;
using EasyIoT.Driver;
using EasyIoT.Engine;
using GenericDriver;
using Module = GenericDriver.Module;
using SystemLogger;

namespace EasyIoT.Host
{
    public class Host
    {
        public List<DriverInterface> Drivers { get; } = new List<DriverInterface>();
        public List<ProgramBase> Programs { get; } = new List<ProgramBase>();
        private readonly List<Func<object, Module, DriverPropertyChangedData, bool>> handlers = new List<Func<object, Module, DriverPropertyChangedData, bool>>();

        public static void Main()
        {
            Host host = new Host();
            host.Load();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Command(line);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Loads every driver and program found beside the host, wires the drivers' events into the
        /// change path and runs each program's Setup once.
        /// </summary>
        public void Load()
        {
            List<Type> types = new List<Type>();
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
            {
                try
                {
                    Assembly assembly = Assembly.LoadFrom(file);
                    if (assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(ProgramBase).Assembly.GetName().Name))
                    {
                        types.AddRange(assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract));
                    }
                }
                catch (BadImageFormatException)
                {
                }
            }
            foreach (Type type in types.Where(t => typeof(DriverInterface).IsAssignableFrom(t)))
            {
                DriverInterface driver = (DriverInterface)Activator.CreateInstance(type);
                Console.WriteLine("Driver " + driver.Domain + " loaded from " + type.Assembly.GetName().Name);
                driver.LoadConfig();
                driver.DriverPropertyChangedEvent += data => Change(data, false);
                Drivers.Add(driver);
            }
            foreach (Type type in types.Where(t => typeof(ProgramBase).IsAssignableFrom(t) && t.Name == "ScriptingInstance"))
            {
                ProgramBase program = (ProgramBase)Activator.CreateInstance(type);
                program.EventHelper = new EventHelper(handlers);
                program.DriverHelper = new DriverHelper(data => Change(data, true));
                program.ModuleHelper = new ModuleHelper();
                program.Program = new EasyIoTServer.Program { ProgramId = Programs.Count + 1 };
                Programs.Add(program);
                Console.WriteLine("Program " + program.Program.ProgramId + " loaded from " + type.Assembly.GetName().Name);
            }
            foreach (ProgramBase program in Programs)
            {
                Call(program, "Setup");
            }
        }

        /// <summary>
        /// The change path: the module (created on first use) takes the value and the module list is
        /// saved, a change that does not come from a driver goes to the driver that owns the domain,
        /// and the handlers run.
        /// </summary>
        public void Change(DriverPropertyChangedData data, bool toDriver)
        {
            Module module;
            lock (Modules.Instance.ModuleList)
            {
                module = Modules.Instance.ModuleList.Find(m => m.Domain == data.Domain && m.Address == data.Address);
                if (module == null)
                {
                    module = new Module { Domain = data.Domain, Address = data.Address };
                    Modules.Instance.Add(module);
                }
                ModuleParameter parameter = module.FindProperty(data.Property);
                if (parameter == null)
                {
                    parameter = new ModuleParameter { Name = data.Property };
                    module.Properties.Add(parameter);
                }
                parameter.Value = data.Value;
                Modules.Instance.SaveModules();
            }
            DriverInterface driver = Drivers.Find(d => d.Domain == data.Domain);
            if (toDriver && driver != null)
            {
                driver.addToSendQueue(data);
            }
            Func<object, Module, DriverPropertyChangedData, bool>[] current;
            lock (handlers) current = handlers.ToArray();
            foreach (var handler in current)
            {
                try
                {
                    handler(this, module, data);
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteToLog(new LogEntry { Domain = "Host", Level = Logger.LogLevel.ERROR, Description = "Change handler: " + e.Message });
                }
            }
        }

        /// <summary>
        /// Typed commands: "run", "set Domain Address Property Value", or "Domain Method [value]",
        /// which calls that public driver method and prints its answer.
        /// </summary>
        public void Command(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "run")
            {
                foreach (ProgramBase program in Programs)
                {
                    Call(program, "Run");
                }
                return;
            }
            if (words.Length == 5 && words[0] == "set")
            {
                Change(new DriverPropertyChangedData { Domain = words[1], Address = words[2], Property = words[3], Value = words[4] }, true);
                return;
            }
            DriverInterface driver = words.Length > 1 ? Drivers.Find(d => d.Domain == words[0]) : null;
            MethodInfo method = driver == null ? null : driver.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] && m.GetParameters().Length == words.Length - 2);
            if (method == null)
            {
                Console.WriteLine("Unknown command: " + line);
                return;
            }
            Console.WriteLine(method.Invoke(driver, words.Skip(2).ToArray<object>()));
        }

        private void Call(ProgramBase program, string name)
        {
            try
            {
                program.GetType().GetMethod(name).Invoke(program, null);
            }
            catch (TargetInvocationException e)
            {
                Logger.Instance.WriteToLog(new LogEntry { Domain = "Host", Level = Logger.LogLevel.ERROR, Description = "Program " + program.Program.ProgramId + " " + name + ": " + e.InnerException.Message });
            }
        }
    }
}
