/*
 * An automation program whose Run prints "cron1" to the console; Setup does nothing.
 */
using System;
using EasyIoT.Automation;

namespace EasyIoT.Automation
{
    public class ScriptingInstance : ProgramBase
    {
        public void Setup()
        {
        }

        public void Run()
        {
            Console.WriteLine("cron1");
        }
    }
}
