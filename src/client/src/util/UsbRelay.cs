/*
 * Relays datagrams between a loopback UDP socket and a TCP connection to a local port, so the
 * game's UDP client can talk over a stream. `Start` runs two background threads that share
 * `_stream` and the game's endpoint. The up thread frames each game datagram onto the current
 * stream. The down thread connects, unframes messages back to the game, and reconnects 500 ms
 * after a close or error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Bridges a loopback UDP port, which the game's network client connects to, onto a
    /// TCP stream to a local port (a USB link forwarded to localhost). Each datagram
    /// travels on the stream as a two-byte big-endian length followed by its bytes.
    /// </summary>
    public static class UsbRelay
    {
        /// <summary>
        /// Published by the down thread once linked; null means no link, and either thread clears
        /// it on failure.
        /// </summary>
        static volatile System.Net.Sockets.NetworkStream _stream;
        /// <summary>
        /// Counts datagrams sent to the game, only so the first one is logged.
        /// </summary>
        static int _down;

        /// <summary>Starts the bridge; returns the loopback UDP port the game connects to.</summary>
        public static int Start(int tcpPort)
        {
            // Port 0 lets the OS pick a free port, which is read back before returning.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            IPEndPoint game = null;
            var up = new Thread(() =>
            {
                var len = new byte[2];
                while (true)
                {
                    try
                    {
                        var ep = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref ep);
                        if (game == null) Debug.Log("UsbRelay: first datagram from the game, " + data.Length + " bytes, " + ep);
                        // Replies always go to the most recent sender.
                        game = ep;
                        NetworkStream s = _stream;
                        if (s == null) continue;            // no link yet: drop it, UDP-style
                        // A 1500-byte datagram gets the prefix 0x05, 0xDC.
                        len[0] = (byte)(data.Length >> 8); len[1] = (byte)data.Length;
                        lock (udp) { s.Write(len, 0, 2); s.Write(data, 0, data.Length); }
                    }
                    catch (Exception e) { Debug.Log("UsbRelay up: " + e.Message); _stream = null; Thread.Sleep(200); }
                }
            }) { IsBackground = true };
            var down = new Thread(() =>
            {
                // Holds the 2-byte prefix, then the body; 65536 fits the largest 16-bit length.
                var len = new byte[65536];
                while (true)
                {
                    try
                    {
                        var c = new TcpClient { NoDelay = true };
                        c.Connect(IPAddress.Loopback, tcpPort);
                        NetworkStream s = c.GetStream();
                        _stream = s;
                        Debug.Log("UsbRelay: linked to the PC");
                        // Ends when the PC side closes the stream; the link is then cleared and
                        // retried.
                        while (ReadFull(s, len, 2))
                        {
                            int n = (len[0] << 8) | len[1];
                            if (!ReadFull(s, len, n)) break;
                            // Frames arriving before the game's first datagram are dropped, having
                            // no address.
                            if (game != null) udp.Send(len, n, game);
                            if (++_down == 1) Debug.Log("UsbRelay: first datagram from the PC, " + n + " bytes");
                        }
                        _stream = null;
                        c.Close();
                    }
                    catch (Exception e) { _stream = null; Debug.Log("UsbRelay link: " + e.Message); }
                    Thread.Sleep(500);
                }
            }) { IsBackground = true };
            up.Start(); down.Start();
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            Debug.Log("UsbRelay: UDP 127.0.0.1:" + port + " <-> TCP 127.0.0.1:" + tcpPort);
            return port;
        }

        /// <summary>
        /// Loops because one `Read` may return fewer bytes than asked; returns false at end of
        /// stream, and true at once for a length of zero.
        /// </summary>
        static bool ReadFull(System.Net.Sockets.NetworkStream s, byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                int r = s.Read(buf, got, len - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }
    }
}
