/*
 * Setup sends a ControlOn command through the RPiGPIO driver for N1S4 and then pauses, while Run
 * only writes a fixed line to the console.
 */
using System;
using Common.Logging;
using EasyIoT.Automation;
using System.Net.Sockets;
using EasyIoT.Driver;
using System.Threading;
using EasyIoT.Common;

namespace EasyIoT.Automation
{
    public class ScriptingInstance : EasyIoT.Automation.ProgramBase
    {

        public void Setup()
        {
            DriverHelper.ProcessCommad("RPiGPIO", "N1S4", "ControlOn", "");
                    // Blocks the calling thread for 500 ms before Setup returns.
                    Thread.Sleep(500);
        }
        
        public void Run()
        {
            Console.WriteLine("cron2");
        }
        
    }
}
