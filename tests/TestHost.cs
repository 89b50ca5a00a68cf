using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using EasyIoT.Common;
using EasyIoT.Host;
using GenericDriver;

// The parts share the module list, the console and fixed ports, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the host stand-in the way its Main does and reads what it prints.
/// </summary>
static class TestHost
{
    private static Host shared;

    static TestHost()
    {
        // Program 008 sends to the ESP8266's address: the tests point it at this machine.
        Environment.SetEnvironmentVariable("ESP8266_IP_ADDRESS", "127.0.0.1");
        // The tests block pool threads with commands that the host runs on its own thread; the
        // drivers' socket callbacks need pool threads of their own.
        ThreadPool.SetMinThreads(16, 16);
    }

    /// <summary>
    /// One host for the whole run, with an empty module list each time it is asked for.
    /// </summary>
    public static Host Shared
    {
        get
        {
            shared = shared ?? Start(out _);
            Modules.Instance.ModuleList.Clear();
            return shared;
        }
    }

    public static Host Start(out string printed)
    {
        Host host = new Host();
        printed = Capture(host.Load);
        return host;
    }

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Types one command and returns its answer: the last line printed that is not a log line.
    /// </summary>
    public static string Type(this Host host, string line)
    {
        return Capture(() => host.Command(line)).Split('\n').SkipLast(1).Select(l => l.Trim()).Last(l => !Regex.IsMatch(l, @"^\d\d:\d\d:\d\d\.\d{3} "));
    }

    public static Module AddModule(string domain, string address, Module.DeviceTypes type, params string[] properties)
    {
        Module module = new Module { Domain = domain, Address = address, DeviceType = type };
        module.Properties.AddRange(properties.Select(p => new ModuleParameter { Name = p }));
        Modules.Instance.Add(module);
        return module;
    }

    public static string Value(string domain, string address, string property)
    {
        ModuleParameter parameter = new ModuleHelper().GetProperty(domain, address, property);
        return parameter == null ? null : parameter.Value;
    }

    public static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited >= milliseconds)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }
}
