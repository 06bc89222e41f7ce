/*
 * Fake TCP endpoint. A background thread accepts connections, numbering them from 1, and starts
 * one thread per connection that splits incoming bytes on \r into commands. Each command is logged
 * as "connection:command" and passed to Reply. A non-null reply is sent back after the command and
 * a \r, so the peer acts as a device that echoes. Commands returns a copy of the log taken under
 * its lock. Drop and Dispose close only the most recently accepted client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AVSwitcherTests
{
    /// <summary>A TCP peer for the driver that records each command (ended by \r) with the number of
    /// the connection it came on, and answers it with the echo and Reply's text, or not at all.</summary>
    public class Peer : IDisposable
    {
        public Func<string, string> Reply;
        /// <summary>
        /// Counts accepted connections and is incremented atomically. The same number is tagged
        /// onto each command from that connection.
        /// </summary>
        public int Connections;
        private readonly List<string> _commands = new List<string>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Holds only the latest accepted client, so Drop and Dispose leave earlier connections
        /// open.
        /// </summary>
        private TcpClient _client;

        public Peer(Func<string, string> reply)
        {
            Reply = reply;
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>Each command as "connection:command".</summary>
        public List<string> Commands
        {
            // Returns a copy, so callers can read or compare it while serve threads keep adding.
            get { lock (_commands) { return new List<string>(_commands); } }
        }

        public void Drop()
        {
            _client.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    _client = client;
                    int connection = Interlocked.Increment(ref Connections);
                    // connection is a fresh local in each iteration, so each thread keeps its own
                    // number.
                    new Thread(delegate() { Serve(client, connection); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(TcpClient client, int connection)
        {
            string buffer = "";
            byte[] data = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(data, 0, data.Length)) > 0)
                {
                    // Latin-1 maps each byte to one char and back, so every byte value survives
                    // the round trip into the echo.
                    buffer += Encoding.Latin1.GetString(data, 0, count);
                    int end;
                    // One read may hold several commands or only part of one, and the remainder
                    // stays in buffer for the next read. For example, "A\rB" logs A and keeps B.
                    while ((end = buffer.IndexOf('\r')) != -1)
                    {
                        string command = buffer.Substring(0, end);
                        buffer = buffer.Substring(end + 1);
                        lock (_commands)
                        {
                            _commands.Add(connection + ":" + command);
                        }
                        string answer = Reply(command);
                        if (answer != null)
                        {
                            // For example, command Z1on with reply "ok\r\n" writes "Z1on\rok\r\n".
                            byte[] bytes = Encoding.Latin1.GetBytes(command + "\r" + answer);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when the client closes (Read returns 0) or a read or write throws.
            client.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            if (_client != null)
            {
                _client.Close();
            }
        }
    }
}
