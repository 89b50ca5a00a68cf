using System;
using System.Net;
using System.Net.Sockets;
using MySensorsDriver;

/// <summary>
/// A radio node: a UDP socket that sends MyMessage frames to the radio stand-in's port for a channel
/// and receives the gateway's answers.
/// </summary>
sealed class RadioNode : IDisposable
{
    private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint gateway;

    public RadioNode(int channel = 100)
    {
        gateway = new IPEndPoint(IPAddress.Loopback, 37700 + channel);
    }

    public void Send(byte sender, MyMessage.CommandType command, byte type, byte sensor, string value = "", byte? last = null, byte version = MyMessage.PROTOCOL_VERSION)
    {
        MyMessage message = new MyMessage();
        message.Msg.header.Last = last ?? sender;
        message.Msg.header.Sender = sender;
        message.Msg.header.Destination = 0;
        message.Msg.header.Version = version;
        message.Msg.header.Command = (byte)command;
        message.Msg.header.Type = type;
        message.Msg.header.Sensor = sensor;
        message.Set(value);
        udp.Send(message.MessageToByteArray(), MyMessage.HEADER_SIZE + message.Msg.header.Length, gateway);
    }

    /// <summary>
    /// The next frame from the gateway, or null when none comes within the time.
    /// </summary>
    public MyMessage Receive(int milliseconds = 3000)
    {
        if (!udp.Client.Poll(milliseconds * 1000, SelectMode.SelectRead))
        {
            return null;
        }
        IPEndPoint from = null;
        MyMessage message = new MyMessage();
        udp.Receive(ref from).CopyTo(message.Bytemsg, 0);
        message.ByteArrayToMessage();
        return message;
    }

    public void Dispose()
    {
        udp.Dispose();
    }
}
