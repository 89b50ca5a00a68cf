/*
 * Setup fetches one virtual module's digital sensor property and compares it to "1"; Run does
 * nothing.
 */
using EasyIoT.Automation;
using System.Data.SqlClient;

namespace EasyIoT.Automation
{
	public class ScriptingInstance : ProgramBase
	{
		public void Setup()
		{
            // Looks up Sensor.DigitalValue for N19S0 under Virtual.
            GenericDriver.ModuleParameter digitalValue = base.ModuleHelper.GetProperty("Virtual", "N19S0", "Sensor.DigitalValue");
            _ = digitalValue.Value == "1";
		}

		public void Run()
		{
		}
	}
}
