// STAND-IN for the dictation driver on the user's client and its USB devices, which this machine
// lacks. It listens on 127.0.0.1 at a port (SERVERVD_CLIENT_PORT, default 47400), where the
// Wtsapi32 and Citrix channel stand-ins connect; every message carries a 4-byte little-endian
// length prefix, and the first one names the channel. It offers the channels of its driver
// version: "olydrv" (RDP) and "OLYEV"/"OLYCMD" (ICA) for 4.x, "olydrv" and "VelvodorCom" (ICA)
// for 3.x; it answers an offered channel with its module data and closes any other. It holds its
// devices and their settings, speaks the driver protocol the program's driver classes expect, and
// takes events typed on its standard input. It prints what it receives and sends, and each channel
// that closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlmeLor;
using AlmeLor.Device;

namespace ClientDriver
{
    public class Device
    {
        public byte Id;
        public DeviceClass Class;
        public ushort Vendor, Product;
        public bool Connected = true;

        // Settings the device functions read and write
        public byte MicSens;
        public string UserId = "";
        public byte LedCtrlMode;
        public readonly byte[] DrLeds = new byte[7];
        public readonly byte[] FunctionLeds = new byte[4];

        /// <summary>"ID:CLASS[:VID:PID]" with hex USB ids, e.g. 1:RM_4010P or 2:RS_31:07b4:025f.</summary>
        public static Device Parse(string text)
        {
            var parts = text.Split(':');
            var device = new Device {Id = byte.Parse(parts[0]), Class = (DeviceClass) Enum.Parse(typeof(DeviceClass), parts[1], true)};
            device.Vendor = parts.Length > 2 ? Convert.ToUInt16(parts[2], 16) : DeviceClassHelper.VENDOR_MINOZA;
            try
            {
                device.Product = parts.Length > 3 ? Convert.ToUInt16(parts[3], 16) : (ushort) DeviceClassHelper.GetUsbProductID(device.Class);
            }
            catch (ArgumentOutOfRangeException)
            {
                device.Product = 0;
            }
            return device;
        }

        public byte[] Record() => new[] {Id, (byte) Class, (byte) (Vendor >> 8), (byte) Vendor, (byte) (Product >> 8), (byte) Product};

        public bool IsRm => Class.ToString().StartsWith("RM_");
    }

    /// <summary>One open channel and what the program asked of it.</summary>
    class Connection
    {
        public string Name;
        public Socket Socket;
        public bool Events;
        public readonly Queue<byte[]> Polled = new Queue<byte[]>();
    }

    public class ClientDriver
    {
        const ushort POLL_SIGNATURE = 18505;

        public readonly Version Version;
        public readonly List<Device> Devices;
        public TextWriter Output = Console.Out;
        public int Port { get; private set; }

        private readonly List<Connection> connections = new List<Connection>();
        private TcpListener listener;

        public ClientDriver(Version version, IEnumerable<Device> devices)
        {
            Version = version;
            Devices = devices.ToList();
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ClientDriver.exe VERSION [ID:CLASS[:VID:PID]]...  (e.g. 4.0 1:RM_4010P 2:RS_31)");
                return 2;
            }
            var driver = new ClientDriver(Version.Parse(args[0]), args.Skip(1).Select(Device.Parse));
            driver.Start(Citrix.Cps.Wfapi.VirtualChannel.Port());
            Console.WriteLine("Commands: connect ID [CLASS [VID PID]], disconnect ID, press ID BUTTON, release ID BUTTON, motion ID pickup|dropdown, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                driver.Command(line);
            driver.Stop();
            return 0;
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint) listener.LocalEndpoint).Port;
            Print($"client driver {Version} listening on 127.0.0.1:{Port} with " +
                  string.Join(", ", Devices.Select(d => $"{d.Id} {d.Class} {d.Vendor:x4}:{d.Product:x4}")));
            new Thread(Accept) {IsBackground = true}.Start();
        }

        /// <summary>Closes the listener and every channel, as a client that goes away does.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                foreach (var c in connections)
                    c.Socket.Close();
                connections.Clear();
            }
            Print("stopped");
        }

        private void Print(string text)
        {
            lock (Output)
                Output.WriteLine("CLIENT: " + text);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var socket = listener.AcceptSocket();
                    new Thread(() => Serve(socket)) {IsBackground = true}.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private string[] OfferedChannels => Version.Major >= 4
            ? new[] {"olydrv", "OLYEV", "OLYCMD"}
            : new[] {"olydrv", "VelvodorCom"};

        private void Serve(Socket socket)
        {
            var connection = new Connection {Socket = socket};
            try
            {
                connection.Name = Encoding.ASCII.GetString(Receive(socket));
                if (!OfferedChannels.Contains(connection.Name))
                {
                    Print($"channel {connection.Name} refused");
                    socket.Close();
                    return;
                }
                Print($"channel {connection.Name} opened");
                Send(socket, ModuleData(connection.Name));
                lock (connections)
                {
                    connections.Add(connection);
                    // A 3.0 client tells of its devices through the polled events.
                    if (connection.Name == "VelvodorCom" && Version.Minor == 0)
                        foreach (var d in Devices.Where(d => d.Connected))
                            connection.Polled.Enqueue(Ica30Event(d, 0, 0));
                }
                while (true)
                {
                    var request = Receive(socket);
                    Print($"{connection.Name} <- {Hex(request)}");
                    var reply = connection.Name == "VelvodorCom" ? AnswerVelvodorCom(connection, request) : Answer(connection, request);
                    if (reply != null)
                        Transmit(connection, reply);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                lock (connections)
                    connections.Remove(connection);
                socket.Close();
                Print($"channel {connection.Name} closed");
            }
        }

        private byte[] ModuleData(string channel)
        {
            switch (channel)
            {
                case "olydrv":
                    return new byte[0];
                case "VelvodorCom":
                    return BitConverter.GetBytes((ushort) ((Version.Major << 8) | Version.Minor));
                default: // OLYEV, OLYCMD: lowest and highest version
                    return new[] {(byte) Version.Minor, (byte) Version.Major};
            }
        }

        private static byte[] Frame(byte type, params byte[] payload)
        {
            var size = payload.Length + 4;
            return new byte[] {(byte) (size >> 8), (byte) size, type, 0}.Concat(payload).ToArray();
        }

        /// <summary>The frames of "olydrv" and "OLYCMD": a 4-byte header, then the payload.</summary>
        private byte[] Answer(Connection connection, byte[] request)
        {
            if (request.Length < 4)
                return null;
            var payload = request.Skip(4).ToArray();
            switch (request[2])
            {
                case 0x00: // version
                    return Frame(0x00, (byte) (((Version.Major & 0xF) << 4) | (Version.Minor & 0xF)));
                case 0x01: // device list
                    return DeviceList();
                case 0x02: // events on or off
                    connection.Events = payload.Length > 0 && payload[0] == 1;
                    return Frame(0x02, 0);
                case 0x03:
                case 0x04:
                    return DeviceFunction(request[2] == 0x04, payload);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A device function query (0x03) or update (0x04): device id, function id, arguments. The
        /// result frame carries device id, status, function id, then the function's data.
        /// </summary>
        private byte[] DeviceFunction(bool update, byte[] payload)
        {
            if (payload.Length < 2)
                return null;
            byte id = payload[0], function = payload[1];
            var args = payload.Skip(2).ToArray();
            var data = new byte[0];
            ProtocolCode status;
            lock (connections)
            {
                var device = Devices.FirstOrDefault(d => d.Id == id && d.Connected);
                if (device == null)
                    status = ProtocolCode.DeviceNotFound;
                else if (Version.Major < 4 || (function >= (byte) FunctionId.LedCtrlMode && !device.IsRm))
                    status = ProtocolCode.NotSupported;
                else
                {
                    status = ProtocolCode.Ok;
                    data = update ? Update(device, (FunctionId) function, args) : Query(device, (FunctionId) function, args);
                    if (data == null)
                    {
                        status = ProtocolCode.Malformed;
                        data = new byte[0];
                    }
                }
            }
            return Frame(0x05, new[] {id, (byte) status, function}.Concat(data).ToArray());
        }

        private static byte[] Query(Device device, FunctionId function, byte[] args)
        {
            switch (function)
            {
                case FunctionId.MicSens:
                    return new[] {device.MicSens};
                case FunctionId.UserId:
                    var id = Encoding.UTF8.GetBytes(device.UserId);
                    return new[] {(byte) id.Length}.Concat(id).ToArray();
                case FunctionId.LedCtrlMode:
                    return new[] {device.LedCtrlMode};
                case FunctionId.DrLed:
                    return args.Length > 0 && args[0] < device.DrLeds.Length ? new[] {args[0], device.DrLeds[args[0]]} : null;
                case FunctionId.RmFunctionLed:
                    return device.FunctionLeds.ToArray();
                default:
                    return null;
            }
        }

        private static byte[] Update(Device device, FunctionId function, byte[] args)
        {
            switch (function)
            {
                case FunctionId.MicSens when args.Length == 1:
                    device.MicSens = args[0];
                    break;
                case FunctionId.UserId when args.Length > 0 && args.Length == args[0] + 1:
                    device.UserId = Encoding.UTF8.GetString(args, 1, args[0]);
                    break;
                case FunctionId.LedCtrlMode when args.Length == 1:
                    device.LedCtrlMode = args[0];
                    break;
                case FunctionId.DrLed when args.Length == 2 && args[0] < device.DrLeds.Length:
                    device.DrLeds[args[0]] = args[1];
                    break;
                case FunctionId.RmFunctionLed when args.Length == 4:
                    args.CopyTo(device.FunctionLeds, 0);
                    break;
                default:
                    return null;
            }
            return new byte[0];
        }

        /// <summary>
        /// "VelvodorCom" of a 3.1 client: the enumeration packet (type 1) answered with the device
        /// list; of a 3.0 client: each poll answered with the next waiting event.
        /// </summary>
        private byte[] AnswerVelvodorCom(Connection connection, byte[] request)
        {
            if (Version.Minor == 0)
            {
                if (request.Length < 6 || BitConverter.ToUInt16(request, 2) != POLL_SIGNATURE)
                    return null;
                lock (connections)
                {
                    var next = connection.Polled.Count > 0 ? connection.Polled.Dequeue() : new byte[15];
                    BitConverter.GetBytes(POLL_SIGNATURE).CopyTo(next, 0);
                    next[14] = (byte) connection.Polled.Count;
                    return next;
                }
            }
            return request.Length >= 4 && request[2] == 1 ? DeviceList() : null;
        }

        /// <summary>The device list frame: a count, then a 6-byte record for each connected device.</summary>
        private byte[] DeviceList()
        {
            lock (connections)
            {
                var present = Devices.Where(d => d.Connected).ToList();
                return Frame(0x01, new[] {(byte) present.Count}.Concat(present.SelectMany(d => d.Record())).ToArray());
            }
        }

        /// <summary>A 3.0 poll response: content holds class, button and status.</summary>
        private static byte[] Ica30Event(Device device, int button, int status)
        {
            var response = new byte[15];
            BitConverter.GetBytes(((uint) device.Class << 24) | ((uint) button << 8) | (uint) status).CopyTo(response, 2);
            BitConverter.GetBytes((uint) device.Id).CopyTo(response, 6);
            BitConverter.GetBytes(device.Vendor).CopyTo(response, 10);
            BitConverter.GetBytes(device.Product).CopyTo(response, 12);
            return response;
        }

        /// <summary>
        /// A typed event: connect ID [CLASS [VID PID]], disconnect ID, press ID BUTTON,
        /// release ID BUTTON, motion ID pickup|dropdown.
        /// </summary>
        public void Command(string line)
        {
            var words = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
                return;
            try
            {
                lock (connections)
                    Event(words);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Print($"cannot read \"{line}\": {e.Message}");
            }
        }

        private void Event(string[] words)
        {
            var id = byte.Parse(words[1]);
            var device = Devices.FirstOrDefault(d => d.Id == id);
            var command = words[0].ToLowerInvariant();
            if (command == "connect")
            {
                if (words.Length > 2)
                {
                    Devices.Remove(device);
                    device = Device.Parse(string.Join(":", words.Skip(1)));
                    Devices.Add(device);
                }
                if (device == null)
                    throw new ArgumentException("no device " + id);
                device.Connected = true;
                Broadcast(new byte[] {0}.Concat(device.Record()).ToArray(), Ica30Event(device, 0, 0), command);
                return;
            }
            if (device == null || !device.Connected)
                throw new ArgumentException("no connected device " + id);
            switch (command)
            {
                case "disconnect":
                    device.Connected = false;
                    Broadcast(new byte[] {1, id}, Ica30Event(device, 0, 1), command);
                    break;
                case "press":
                case "release":
                    var button = (int) Enum.Parse(typeof(AlmeLor.Button.Button), words[2], true);
                    Broadcast(new byte[] {(byte) (command == "press" ? 2 : 3), id, (byte) (button >> 8), (byte) button},
                        Ica30Event(device, button, command == "press" ? 1 : 0), command);
                    break;
                case "motion":
                    var pickUp = words[2].ToLowerInvariant().StartsWith("pick");
                    if (Version.Major < 4)
                        throw new ArgumentException("a 3.x client sends no motion events");
                    Broadcast(new byte[] {4, id, (byte) (pickUp ? 1 : 0)}, null, command);
                    break;
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }

        /// <summary>
        /// Sends an event to every channel that takes events: as a frame on "olydrv" (once events
        /// are on) and "OLYEV", as raw bytes on a 3.1 "VelvodorCom", queued for the polls of a 3.0 one.
        /// </summary>
        private void Broadcast(byte[] evt, byte[] ica30, string command)
        {
            var sent = 0;
            foreach (var c in connections.ToList())
            {
                if (c.Name == "OLYEV" || (c.Name == "olydrv" && c.Events))
                    Transmit(c, Frame(0x02, evt));
                else if (c.Name == "VelvodorCom" && Version.Minor == 1)
                    Transmit(c, evt);
                else if (c.Name == "VelvodorCom" && ica30 != null)
                    c.Polled.Enqueue(ica30);
                else
                    continue;
                sent++;
            }
            Print($"{command} sent to {sent} channel(s)");
        }

        private void Transmit(Connection connection, byte[] data)
        {
            Print($"{connection.Name} -> {Hex(data)}");
            try
            {
                Send(connection.Socket, data);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // the program closed this channel; Serve drops it
            }
        }

        private static string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", " ");

        private static void Send(Socket socket, byte[] data)
        {
            socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());
        }

        private static byte[] Receive(Socket socket)
        {
            var length = BitConverter.ToInt32(ReceiveExactly(socket, 4), 0);
            return ReceiveExactly(socket, length);
        }

        private static byte[] ReceiveExactly(Socket socket, int count)
        {
            var data = new byte[count];
            for (var done = 0; done < count;)
            {
                var n = socket.Receive(data, done, count - done, SocketFlags.None);
                if (n == 0)
                    throw new IOException("channel closed");
                done += n;
            }
            return data;
        }
    }
}
