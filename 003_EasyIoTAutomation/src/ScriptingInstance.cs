/*
 * Registers an event handler that, when virtual sensor N14S0 reports digital value "1", sends
 * ControlOff to N15S0, N16S0 and N17S0, waits three seconds, then sends ControlOff to N14S0. Setup
 * must run for the handler to exist; Run does nothing.
 */
using GenericDriver;

namespace EasyIoT.Automation
{
	public class ScriptingInstance : ProgramBase
	{
		public void Setup()
		{			
			//Example Handle on Event
			EventHelper.ModuleChangedHandler((delegate(object o, Module m, DriverPropertyChangedData p) 
			                                  {
				
                        // Other events skip the block. The value is compared as the string "1".
                        if (m.Domain == "Virtual" && m.Address == "N14S0" && p.Property == "Sensor.DigitalValue" && p.Value == "1")
                        {
                            DriverHelper.ProcessCommad("Virtual", "N15S0", "ControlOff", "");
                            DriverHelper.ProcessCommad("Virtual", "N16S0", "ControlOff", "");
                            DriverHelper.ProcessCommad("Virtual", "N17S0", "ControlOff", "");

                            // This blocks the handler's thread for the full three seconds.
                            System.Threading.Thread.Sleep(3000);
                            DriverHelper.ProcessCommad("Virtual", "N14S0", "ControlOff", "");

                        }                        

                        // True is returned for every event, whether it matched or not.
                        return true;
                    }));
		}
		
		public void Run()
		{
		}
	}
}
