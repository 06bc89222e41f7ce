// Stand-in for a WelneVan Director amplifier: a plain TCP server on 127.0.0.1 that keeps each
// zone's state and answers the driver's commands as shared/device-protocol.md says.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelneVan.DirectorStandIn
{
    public class DirectorDevice
    {
        private class Zone
        {
            public bool On;
            public bool Mute;
            public bool Loudness;
            public int Volume;
            public int Bass;
            public int Treble;
            public int Group;
            public string Source = "MX1";
        }

        private static readonly Regex ZONE_CMD = new Regex(@"^(Z([1-8])|DXO([ab]))(.*)$");
        private static readonly Regex GROUP_CMD = new Regex(@"^GRP([0-4])(vol|bass|treble)([+-])$");
        private static readonly Regex SOURCE = new Regex(@"^(MX([1-9]|10)|DX[a-d]|LX)$");
        private static readonly Encoding LATIN1 = Encoding.Latin1;

        // Zones 1..8, then 9 and 10 for Digital Out A and B
        private readonly Zone[] _zones = new Zone[11];
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly TcpListener _listener;

        public DirectorDevice(int port)
        {
            for (int i = 1; i <= 10; i++)
            {
                _zones[i] = new Zone();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            DirectorDevice device = new DirectorDevice(int.Parse(args[0]));
            device.Start();
            Console.WriteLine("WelneVan Director stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Stop listening and drop every connection, as a device that goes away.</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(delegate() { Serve(client); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped (while accepting, or before the next accept)
            }
        }

        private void Serve(TcpClient client)
        {
            string buffer = "";
            byte[] data = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(data, 0, data.Length)) > 0)
                {
                    buffer += LATIN1.GetString(data, 0, count);
                    int end;
                    while ((end = buffer.IndexOf('\r')) != -1)
                    {
                        string command = buffer.Substring(0, end);
                        buffer = buffer.Substring(end + 1);
                        StringBuilder reply = new StringBuilder(command + "\r");
                        foreach (string line in Answer(command))
                        {
                            reply.Append(line + "\r\n");
                        }
                        byte[] bytes = LATIN1.GetBytes(reply.ToString());
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Connection closed
            }
            client.Close();
        }

        /// <summary>The answer lines to one command.</summary>
        public List<string> Answer(string command)
        {
            List<string> lines = new List<string>();
            lock (_zones)
            {
                Match m;
                if (command == "MUTE?")
                {
                    string flags = "";
                    for (int i = 1; i <= 8; i++)
                    {
                        flags += (_zones[i].Mute ? "1" : "0") + " ";
                    }
                    lines.Add(flags);
                }
                else if (command == "SYSTEMstat?")
                {
                    lines.Add("System Status");
                    lines.Add("");
                    lines.Add("Name, Number, Power, Source, Volume, Bass, Treble, EQ, Group, Temp, Signal");
                    for (int i = 1; i <= 10; i++)
                    {
                        Zone z = _zones[i];
                        string name = i <= 8 ? "Zone " + i : (i == 9 ? "Digital Out A" : "Digital Out B");
                        lines.Add(string.Join(", ", new string[] { name, i.ToString(), z.On ? "on" : "off", z.Source,
                            z.Volume.ToString(), z.Bass.ToString(), z.Treble.ToString(), "0", z.Group.ToString(), "30", "0" }));
                    }
                }
                else if ((m = GROUP_CMD.Match(command)).Success)
                {
                    int group = int.Parse(m.Groups[1].Value);
                    for (int i = 1; i <= 8; i++)
                    {
                        Zone z = _zones[i];
                        if (group == 0 || z.Group != group)
                        {
                            continue;
                        }
                        int step = m.Groups[3].Value == "+" ? 1 : -1;
                        switch (m.Groups[2].Value)
                        {
                            case "vol":
                                z.Volume = Math.Max(0, Math.Min(100, z.Volume + 2 * step));
                                lines.Add("Z" + i + "vol" + z.Volume);
                                break;
                            case "bass":
                                z.Bass = Math.Max(-10, Math.Min(10, z.Bass + step));
                                lines.Add("Z" + i + "bass" + z.Bass);
                                break;
                            default:
                                z.Treble = Math.Max(-10, Math.Min(10, z.Treble + step));
                                lines.Add("Z" + i + "treble" + z.Treble);
                                break;
                        }
                    }
                }
                else if ((m = ZONE_CMD.Match(command)).Success)
                {
                    string token = m.Groups[1].Value;
                    int index = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : (m.Groups[3].Value == "a" ? 9 : 10);
                    string answer = ZoneCommand(_zones[index], token, m.Groups[4].Value);
                    if (answer == null)
                    {
                        lines.Add("xx");
                    }
                    else
                    {
                        lines.Add(answer);
                    }
                }
                else
                {
                    lines.Add("xx");
                }
            }
            return lines;
        }

        /// <summary>Apply a command to one zone; its answer line, or null for an unknown or out of range command.</summary>
        private static string ZoneCommand(Zone z, string token, string rest)
        {
            int value;
            if (rest == "on" || rest == "off")
            {
                z.On = rest == "on";
                return token + rest;
            }
            if (rest == "mute" || rest == "unmute")
            {
                z.Mute = rest == "mute";
                return token + rest;
            }
            if (rest.StartsWith("setvol") && int.TryParse(rest.Substring(6), out value) && value >= 0 && value <= 100)
            {
                z.Volume = value;
                return token + "vol" + value;
            }
            if (rest.StartsWith("setbass") && int.TryParse(rest.Substring(7), out value) && value >= -10 && value <= 10)
            {
                z.Bass = value;
                return token + "bass" + value;
            }
            if (rest.StartsWith("settreble") && int.TryParse(rest.Substring(9), out value) && value >= -10 && value <= 10)
            {
                z.Treble = value;
                return token + "treble" + value;
            }
            if (rest == "loudness?" && token.StartsWith("Z"))
            {
                return z.Loudness ? "on" : "off";
            }
            if (rest == "loudness0" || rest == "loudness1")
            {
                z.Loudness = rest == "loudness1";
                return token + rest;
            }
            if (rest.StartsWith("source") && SOURCE.IsMatch(rest.Substring(6)))
            {
                z.Source = rest.Substring(6);
                return token + rest;
            }
            if (rest.StartsWith("incGRP") && token.StartsWith("Z") && int.TryParse(rest.Substring(6), out value) && value >= 0 && value <= 4)
            {
                z.Group = value;
                return token + "grp" + value;
            }
            return null;
        }
    }
}
