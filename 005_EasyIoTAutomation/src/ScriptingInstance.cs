/*
 * Walks the module list, prints each module that has a "Status.Battery" property, and adds a
 * battery-change warning when that value is below 30.
 */
using System;
using EasyIoT.Automation;
using GenericDriver;

namespace EasyIoT.Automation
{
    public class ScriptingInstance : ProgramBase
    {
        public void Setup()
        {
            foreach (GenericDriver.Module module in GenericDriver.Modules.Instance.ModuleList)
            {
                GenericDriver.ModuleParameter batteryParameter;

                batteryParameter = ModuleHelper.GetProperty(module.Domain, module.Address, "Status.Battery");

                // Modules without the property are skipped and print nothing.
                if (batteryParameter != null)
                {
                    Console.WriteLine("Module" + module.Domain + " " + module.Address + ":" + module.Description);

                    // A value of exactly 30 gives no warning; the test uses DecimalValue, but the
                    // message prints Value.
                    if(batteryParameter.DecimalValue < 30)
                        Console.WriteLine("Change battery in module: " + module.Domain + " " + module.Address + ":" + module.Description + ", battery: " + batteryParameter.Value + "%"); 
                }
            }
        }

        public void Run()
        {

        }
    }
}
