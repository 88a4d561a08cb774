// Stand-in for the game's server: the PC end of UsbRelay's link. It accepts the framed TCP stream
// on a loopback port (each datagram as a two-byte big-endian length and its bytes) and hands every
// datagram to the server's own UDP port from a socket of its own, so the server sees one more peer.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GaldaLix.GameServer
{
    public sealed class UsbLink : IDisposable
    {
        readonly TcpListener _listener;
        readonly IPEndPoint _server;
        readonly Action<string> _log;
        volatile bool _stopped;

        public UsbLink(int tcpPort, int udpPort, Action<string> log)
        {
            _server = new IPEndPoint(IPAddress.Loopback, udpPort);
            _log = log;
            _listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "UsbLink" }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        void Accept()
        {
            while (!_stopped)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                tcp.NoDelay = true;
                _log("UsbLink: relay linked");
                new Thread(() => Pump(tcp)) { IsBackground = true, Name = "UsbLink pump" }.Start();
            }
        }

        /// <summary>Stream to datagrams on this thread, datagrams back to the stream on another,
        /// until either side closes.</summary>
        void Pump(TcpClient tcp)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var stream = tcp.GetStream();
            var back = new Thread(() =>
            {
                var head = new byte[2];
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref from);
                        head[0] = (byte)(data.Length >> 8);
                        head[1] = (byte)data.Length;
                        lock (stream)
                        {
                            stream.Write(head, 0, 2);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is System.IO.IOException) { }
            }) { IsBackground = true };
            back.Start();
            var buf = new byte[65536];
            try
            {
                while (ReadFull(stream, buf, 2))
                {
                    int n = (buf[0] << 8) | buf[1];
                    if (!ReadFull(stream, buf, n)) break;
                    udp.Send(buf, n, _server);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is System.IO.IOException) { }
            tcp.Close();
            _log("UsbLink: relay gone");
        }

        static bool ReadFull(NetworkStream s, byte[] buf, int len)
        {
            for (int got = 0; got < len;)
            {
                int r = s.Read(buf, got, len - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }
    }
}
