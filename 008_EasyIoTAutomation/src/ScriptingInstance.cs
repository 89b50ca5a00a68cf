/*
 * Forwards changes of one virtual sensor to a device over TCP. Setup registers a module-change
 * handler that logs every change and passes the new value to sendCommand only for
 * Sensor.DigitalValue of address N10S0 in the Virtual domain. Each send opens a fresh connection,
 * writes ASCII bytes and closes it, logging failures instead of throwing.
 */
using System;
using System.Text;
using GenericDriver;
using EasyIoT.Engine;
using EasyIoT.EasyIoTServer;
using System.Net.Sockets;

namespace EasyIoT.Automation
{
    public class ScriptingInstance : ProgramBase
    {
        /// <summary>
        /// Evaluated once, when the class is first used; setting ESP8266_IP_ADDRESS overrides the
        /// built-in fallback host.
        /// </summary>
        private static readonly string ESP8266_IP_ADDRESS = Environment.GetEnvironmentVariable("ESP8266_IP_ADDRESS") ?? "192.168.1.15";

        public void Setup()
        {
            EventHelper.ModuleChangedHandler((o, m, p) =>
            {
                 Console.WriteLine(m.Domain + " " + m.Address + " in program id " + Program.ProgramId + " property " + p.Property + " value " + p.Value);
                if((m.Domain=="Virtual")&&(m.Address=="N10S0")&&(p.Property=="Sensor.DigitalValue"))
                {
                    sendCommand(p.Value);
                }
                return true;
            });


        }
        public void Run()
        {
            
        }
        private void sendCommand(string value)
        {
            // A value of "1" becomes "/gpio/1"; only this path is written, with no HTTP request
            // line or headers.
            sendToServer("/gpio/" + value);
        }

        private void sendToServer(String message)
        {
            try
            {
                Console.WriteLine("TCP client command:"+message);
                Int32 port = 80;
                using TcpClient client = new TcpClient(ESP8266_IP_ADDRESS, port);
                // Translate the passed message into ASCII and store it as a Byte array.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);
                // Get a client stream for reading and writing.
                NetworkStream stream = client.GetStream();
                // Send the message to the connected TcpServer. 
                stream.Write(data, 0, data.Length);
                // Close everything.
                stream.Close();
                client.Close();
            }
            catch (Exception e)
            {
                // Only the stack trace is written, so a failed connection or write never reaches
                // the change handler.
                Console.WriteLine(e.StackTrace);
            }
        } 
        
    }
}
