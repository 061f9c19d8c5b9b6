using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OvpnKlient
{
    /// <summary>
    /// XOR scrambling of OpenVPN packets (xormask, xorptrpos, reverse, obfuscate).
    /// </summary>
    sealed class Scrambler
    {
        public const int None      = 0;
        public const int XorMask   = 1;
        public const int XorPtrPos = 2;
        public const int Reverse   = 3;
        public const int Obfuscate = 4;

        readonly int method;
        readonly byte[] mask;

        /// <summary>
        /// A null key gives an empty mask, and Mask then changes nothing.
        /// </summary>
        public Scrambler(int method, string key)
        {
            this.method = method;
            mask = key == null ? new byte[0] : Encoding.UTF8.GetBytes(key);
        }

        public int Method { get { return method; } }

        public override string ToString()
        {
            switch (method)
            {
                case XorMask: return "xormask";
                case XorPtrPos: return "xorptrpos";
                case Reverse: return "reverse";
                case Obfuscate: return "obfuscate";
                default: return "none";
            }
        }

        /// <summary>Parses the tokens of a scramble line: xormask KEY / xorptrpos / reverse / obfuscate KEY, or a bare key.</summary>
        public static Scrambler FromTokens(string[] t)
        {
            if (t.Length < 2) return null;
            string m = t[1].ToLowerInvariant();
            if (m == "xormask" && t.Length == 3) return new Scrambler(XorMask, t[2]);
            if (m == "xorptrpos" && t.Length == 2) return new Scrambler(XorPtrPos, null);
            if (m == "reverse" && t.Length == 2) return new Scrambler(Reverse, null);
            if (m == "obfuscate" && t.Length == 3) return new Scrambler(Obfuscate, t[2]);
            if (t.Length == 2) return new Scrambler(XorMask, t[1]); // key only
            return null;
        }

        /// <summary>Unscrambles data received from the server before it goes to the local client.</summary>
        public byte[] Decode(byte[] src, int off, int len)
        {
            // Copies into a new array of exactly len bytes, so the caller's buffer is not modified
            // and the output has the same length as the input.
            byte[] b = new byte[len];
            Buffer.BlockCopy(src, off, b, 0, len);
            switch (method)
            {
                case XorMask: Mask(b); break;
                case XorPtrPos: PtrPos(b); break;
                case Reverse: Rev(b); break;
                case Obfuscate:
                    // These steps are Encode's steps in reverse order (Encode runs PtrPos, Rev,
                    // PtrPos, Mask). Each step undoes itself, so decoding an encoded buffer
                    // restores the original bytes.
                    Mask(b); PtrPos(b); Rev(b); PtrPos(b);
                    break;
            }
            return b;
        }

        /// <summary>Scrambles data before it is sent to the server.</summary>
        public byte[] Encode(byte[] src, int off, int len)
        {
            byte[] b = new byte[len];
            Buffer.BlockCopy(src, off, b, 0, len);
            switch (method)
            {
                case XorMask: Mask(b); break;
                case XorPtrPos: PtrPos(b); break;
                case Reverse: Rev(b); break;
                case Obfuscate:
                    PtrPos(b); Rev(b); PtrPos(b); Mask(b);
                    break;
            }
            return b;
        }

        void Mask(byte[] b)
        {
            int kn = mask.Length;
            if (kn == 0) return;
            // The key repeats over the data. With a 3-byte key, data byte 3 uses key byte 0,
            // because 3 % 3 = 0.
            for (int i = 0; i < b.Length; i++) b[i] ^= mask[i % kn];
        }

        static void PtrPos(byte[] b)
        {
            // The position value is i+1 truncated to a byte. Byte 0 is XORed with 1, byte 254 with
            // 255 and byte 255 with 0, and the pattern repeats every 256 bytes.
            for (int i = 0; i < b.Length; i++) b[i] ^= (byte)(i + 1);
        }

        static void Rev(byte[] b)
        {
            // The first byte stays; the rest is reversed.
            int n = b.Length;
            if (n <= 2) return;
            // Swaps from index 1 and the last index inward, (n-1)/2 times. For n = 5 that is two
            // swaps, giving [b0,b4,b3,b2,b1].
            int a = 1, z = n - 1;
            for (int i = 0; i < (n - 1) / 2; i++)
            {
                byte t = b[a]; b[a] = b[z]; b[z] = t;
                a++; z--;
            }
        }
    }

    /// <summary>
    /// A local loopback port (UDP or TCP) that relays scrambled traffic to one remote host/port.
    /// </summary>
    abstract class RelayEndpoint
    {
        public int LocalPort;
        public string Host;
        public int Port;
        public bool Tcp;
        protected Scrambler sc;
        protected Action<string> log;
        protected volatile bool stopped;
        readonly object rl = new object();
        IPAddress resolved;

        public abstract void Start();
        public abstract void Stop();

        /// <summary>
        /// The host is resolved lazily on first use and then cached. A failed lookup throws and
        /// leaves the cache empty, so the next call tries again.
        /// </summary>
        protected IPAddress Target()
        {
            lock (rl)
            {
                if (resolved != null) return resolved;
                resolved = XorRelay.Resolve(Host);
                if (resolved == null) throw new Exception("DNS: " + Host);
                return resolved;
            }
        }

        /// <summary>The already resolved address, or null.</summary>
        public IPAddress ResolvedOrNull { get { lock (rl) { return resolved; } } }

        /// <summary>Resolves the host in advance, ignoring errors.</summary>
        public void Prime() { try { Target(); } catch { } }
    }

    sealed class UdpRelayEndpoint : RelayEndpoint
    {
        UdpClient local, remote;
        IPEndPoint client;
        readonly object rlock = new object();

        public UdpRelayEndpoint(Scrambler sc, Action<string> log)
        {
            this.sc = sc; this.log = log;
        }

        public override void Start()
        {
            // Port 0 lets the operating system pick a free port. The chosen port is read back into
            // LocalPort for the client to connect to.
            local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            LocalPort = ((IPEndPoint)local.Client.LocalEndPoint).Port;
            try
            {
                if (!Platform.Linux)
                    local.Client.IOControl(-1744830452, new byte[] { 0 }, null); // SIO_UDP_CONNRESET
            }
            catch { }
            // Only the client-to-server thread starts here. The server socket and its receive
            // thread are created on the first client packet, inside Remote().
            new Thread(FromClient) { IsBackground = true, Name = "xor-udp-up" }.Start();
        }

        UdpClient Remote()
        {
            lock (rlock)
            {
                // The lock ensures only the first caller creates the socket and starts FromServer,
                // so there is a single downstream thread.
                if (remote != null) return remote;
                IPAddress ip = Target();
                var r = new UdpClient(ip.AddressFamily);
                try
                {
                    if (!Platform.Linux)
                        r.Client.IOControl(-1744830452, new byte[] { 0 }, null);
                }
                catch { }
                // Connecting the UDP socket fixes its destination, so Send needs no address and
                // Receive only returns datagrams from that server.
                r.Connect(ip, Port);
                remote = r;
                new Thread(FromServer) { IsBackground = true, Name = "xor-udp-down" }.Start();
                return r;
            }
        }

        void FromClient()
        {
            while (!stopped)
            {
                try
                {
                    var any = new IPEndPoint(IPAddress.Any, 0);
                    byte[] pkt = local.Receive(ref any);
                    // The sender of the latest packet becomes the reply target. Server replies go
                    // to whichever local port sent most recently.
                    client = any;
                    byte[] enc = sc.Encode(pkt, 0, pkt.Length);
                    Remote().Send(enc, enc.Length);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { if (!stopped) Thread.Sleep(30); }
                catch (Exception e) { if (!stopped) { log("XOR relay: " + e.Message); Thread.Sleep(200); } }
            }
        }

        void FromServer()
        {
            // The socket is captured once. Remote assigns it before it starts this thread.
            UdpClient r = remote;
            while (!stopped)
            {
                try
                {
                    var any = new IPEndPoint(IPAddress.Any, 0);
                    byte[] pkt = r.Receive(ref any);
                    IPEndPoint c = client;
                    if (c == null) continue;
                    byte[] dec = sc.Decode(pkt, 0, pkt.Length);
                    local.Send(dec, dec.Length, c);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { if (!stopped) Thread.Sleep(30); }
                catch (Exception) { if (!stopped) Thread.Sleep(100); }
            }
        }

        public override void Stop()
        {
            // The flag is set first so that the loops treat the exceptions from closing sockets as
            // shutdown. Closing the sockets also unblocks the pending Receive calls.
            stopped = true;
            try { local.Close(); } catch { }
            try { if (remote != null) remote.Close(); } catch { }
        }
    }

    sealed class TcpRelayEndpoint : RelayEndpoint
    {
        TcpListener listener;
        readonly List<TcpClient> live = new List<TcpClient>();

        public TcpRelayEndpoint(Scrambler sc, Action<string> log)
        {
            this.sc = sc; this.log = log;
        }

        public override void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "xor-tcp-accept" }.Start();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                try
                {
                    // Each accepted connection gets its own thread, which owns both sockets until
                    // the connection ends.
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => Handle(c)) { IsBackground = true, Name = "xor-tcp-conn" }.Start();
                }
                catch (Exception)
                {
                    if (stopped) break;
                    Thread.Sleep(100);
                }
            }
        }

        void Handle(TcpClient c)
        {
            TcpClient r = null;
            try
            {
                c.NoDelay = true;
                IPAddress ip = Target();
                r = new TcpClient(ip.AddressFamily);
                r.NoDelay = true;
                var ar = r.BeginConnect(ip, Port, null, null);
                // Waits up to 15 seconds for the server connection. On timeout the exception is
                // logged and finally closes both sockets.
                if (!ar.AsyncWaitHandle.WaitOne(15000)) throw new Exception("connect timeout");
                r.EndConnect(ar);
                // Both sockets are tracked so that Stop can close connections that are still
                // running.
                lock (live) { live.Add(c); live.Add(r); }
                // One direction on its own thread, the other on this one.
                var down = new Thread(() => Pump(r.GetStream(), c.GetStream(), false, c, r))
                { IsBackground = true, Name = "xor-tcp-down" };
                down.Start();
                // Either pump closes both sockets when it ends. That makes the other pump's
                // blocking read fail, so both directions stop together.
                Pump(c.GetStream(), r.GetStream(), true, c, r);
            }
            catch (Exception e)
            {
                if (!stopped) log("XOR relay (TCP): " + e.Message);
            }
            finally
            {
                try { c.Close(); } catch { }
                try { if (r != null) r.Close(); } catch { }
                lock (live) { live.Remove(c); if (r != null) live.Remove(r); }
            }
        }

        void Pump(NetworkStream src, NetworkStream dst, bool encode,
                  TcpClient a, TcpClient b)
        {
            byte[] head = new byte[2];
            byte[] buf = new byte[65536];
            try
            {
                while (!stopped)
                {
                    if (!ReadFull(src, head, 2)) break;
                    // Each packet starts with a 2-byte big-endian length, the framing OpenVPN uses
                    // over TCP. The header is copied unchanged and only the payload is scrambled.
                    // For example, bytes 0x01 0x2C mean 300 payload bytes. The largest length,
                    // 65535, fits in the buffer.
                    int n = (head[0] << 8) | head[1];
                    // A zero length skips the payload read and forwards a frame that contains only
                    // the header.
                    if (n > 0 && !ReadFull(src, buf, n)) break;
                    byte[] o = encode ? sc.Encode(buf, 0, n) : sc.Decode(buf, 0, n);
                    var pkt = new byte[n + 2];
                    pkt[0] = head[0]; pkt[1] = head[1];
                    Buffer.BlockCopy(o, 0, pkt, 2, n);
                    dst.Write(pkt, 0, pkt.Length);
                }
            }
            catch (Exception) { }
            try { a.Close(); } catch { }
            try { b.Close(); } catch { }
        }

        /// <summary>
        /// Loops because one stream read may return fewer bytes than requested. Returns false when
        /// the stream ends early.
        /// </summary>
        static bool ReadFull(NetworkStream s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int k = s.Read(buf, got, n - got);
                if (k <= 0) return false;
                got += k;
            }
            return true;
        }

        public override void Stop()
        {
            stopped = true;
            // Stopping the listener unblocks AcceptTcpClient. Closing each tracked socket ends its
            // pumps.
            try { listener.Stop(); } catch { }
            lock (live)
            {
                foreach (var c in live)
                {
                    try { c.Close(); } catch { }
                }
                live.Clear();
            }
        }
    }
}
