using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Esp8266Driver;

/// <summary>
/// An ESP8266 node: a TCP client of the driver's port that sends and receives Esp8266Message frames.
/// </summary>
sealed class EspNode : IDisposable
{
    private readonly TcpClient client;

    public EspNode(int port = 37602)
    {
        client = new TcpClient("127.0.0.1", port);
    }

    public static byte[] Frame(ushort sender, Esp8266Message.Command command, byte type, byte sensor, string value)
    {
        Esp8266Message message = new Esp8266Message();
        message.Msg.header.Start = Esp8266Message.START_MSG;
        message.Msg.header.Version = Esp8266Message.PROTOCOL_VERSION;
        message.Msg.header.Sender = sender;
        message.Msg.header.Command = (byte)command;
        message.Msg.header.Type = type;
        message.Msg.header.Sensor = sensor;
        message.Set(value);
        return message.MessageToByteArray().Take(Esp8266Message.HEADER_SIZE + message.Msg.header.Length).ToArray();
    }

    public void Send(ushort sender, Esp8266Message.Command command, byte type, byte sensor, string value = "")
    {
        Write(Frame(sender, command, type, sensor, value));
    }

    /// <summary>
    /// The node leaves the driver time to handle what it wrote.
    /// </summary>
    public void Write(byte[] frame)
    {
        client.GetStream().Write(frame);
        Thread.Sleep(200);
    }

    /// <summary>
    /// The next frame from the driver, or null when none comes within the time or it closed.
    /// </summary>
    public Esp8266Message Receive(int milliseconds = 3000)
    {
        Esp8266Message message = new Esp8266Message();
        try
        {
            if (!client.Client.Poll(milliseconds * 1000, SelectMode.SelectRead))
            {
                return null;
            }
            client.GetStream().ReadExactly(message.Bytemsg, 0, Esp8266Message.HEADER_SIZE);
            client.GetStream().ReadExactly(message.Bytemsg, Esp8266Message.HEADER_SIZE, message.Bytemsg[7]);
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException)
        {
            return null;
        }
        message.ByteArrayToMessage();
        return message;
    }

    public bool IsClosedByDriver()
    {
        try
        {
            return client.Client.Poll(3000000, SelectMode.SelectRead) && client.GetStream().Read(new byte[1]) == 0;
        }
        catch (IOException)
        {
            return true;
        }
    }

    public void Dispose()
    {
        client.Dispose();
    }
}
