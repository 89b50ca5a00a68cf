using EasyIoT.Automation;
using System.Data.SqlClient;

namespace EasyIoT.Automation
{
	public class ScriptingInstance : ProgramBase
	{
		public void Setup()
		{
            GenericDriver.ModuleParameter 기기 = base.ModuleHelper.GetProperty("Virtual", "N19S0", "Sensor.DigitalValue");
            // Comparison result is discarded; only the string "1" counts as on.
            _ = 기기.Value == "1";
		}

		public void Run()
		{
		}
	}
}
