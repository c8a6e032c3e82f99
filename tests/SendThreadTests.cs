/*
 * Exercise SendThread end to end over the loopback TCP link that Sender provides. Each test starts
 * a SendThread, connects a TcpClient to the port in NDI_PORT, reads the source-name line and the
 * raw BGRA frames, and stops the thread afterwards. The constructor picks a free port for each
 * test, and Connect, Read, ReadLine and ReceiveFrame parse the stream. One test runs SendThread in
 * a separate AppDomain against an 8-bit Xvfb display and counts the capture failures it logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Norvavia.NDI;
using Xunit;

namespace Norvavia.NDI.Tests
{
    // One class, so the tests run one at a time: each sets NDI_PORT and some capture Console.
    public class SendThreadTests
    {
        readonly int _port;

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port. The listener is stopped to release that
        /// port, and the port is published in NDI_PORT, which Sender reads when it is constructed.
        /// </summary>
        public SendThreadTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("NDI_PORT", _port.ToString());
        }

        TcpClient Connect()
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, _port);
            // A ten-second timeout makes a stalled read throw instead of hanging the test.
            client.ReceiveTimeout = 10000;
            return client;
        }

        static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            // Stream.Read may return fewer bytes than asked, so this loops until count bytes
            // arrive. A read of 0 means the sender closed the connection.
            for (int n = 0, read; n < count; n += read)
            {
                read = stream.Read(data, n, count - n);
                if (read == 0)
                    throw new EndOfStreamException();
            }
            return data;
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            // This reads one byte at a time so that no frame byte after the newline is consumed.
            for (int b; (b = stream.ReadByte()) != '\n'; line.Append((char)b))
                if (b < 0)
                    throw new EndOfStreamException();
            return line.ToString();
        }

        static byte[] ReceiveFrame(TcpClient receiver, SendThread sendThread)
        {
            var stream = receiver.GetStream();
            ReadLine(stream);
            // The frame size is Width × Height × 4 BGRA bytes, for example 64 × 36 × 4 = 9216.
            return Read(stream, sendThread.Width * sendThread.Height * 4);
        }

        static void WaitFor(Func<bool> condition)
        {
            var deadline = Stopwatch.StartNew();
            // This polls every 10 ms for up to 5 s and returns silently on timeout, so callers
            // assert the condition afterwards.
            while (!condition() && deadline.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
        }

        [Fact]
        public void BroadcastsNameLineThenWholeFrames()
        {
            var sendThread = new SendThread();
            sendThread.Start();
            try
            {
                using (var receiver = Connect())
                {
                    var stream = receiver.GetStream();
                    Assert.Equal(Dns.GetHostName() + " (F&F_NDI)", ReadLine(stream));
                    // The default frame is 1920 × 1080 × 4 = 8,294,400 bytes.
                    Read(stream, 1920 * 1080 * 4);
                }
                WaitFor(() => sendThread.LastTick != 0);
                Assert.NotEqual(0, sendThread.LastTick);
            }
            finally
            {
                sendThread.Stop();
            }
        }

        [Fact]
        public void WaitsIdleUntilReceiverConnects()
        {
            var console = Console.Out;
            var output = new StringWriter();
            // SendThread prints from its own thread. Locking on the synchronized writer keeps
            // ToString from running during a write.
            var synced = TextWriter.Synchronized(output);
            Console.SetOut(synced);
            var sendThread = new SendThread { Width = 64, Height = 36 };
            sendThread.Start();
            try
            {
                Func<string> text = () => { lock (synced) return output.ToString(); };
                WaitFor(() => text().Contains("No current connections, so no rendering needed."));
                Assert.Contains("No current connections, so no rendering needed.", text());

                // Once a receiver connects, a full frame must still arrive after the idle period.
                using (var receiver = Connect())
                    ReceiveFrame(receiver, sendThread);
            }
            finally
            {
                sendThread.Stop();
                Console.SetOut(console);
            }
        }

        [Fact]
        public void StopFreesPortAndStartSendsAgain()
        {
            var sendThread = new SendThread { Width = 64, Height = 36 };
            sendThread.Start();
            using (var receiver = Connect())
                ReceiveFrame(receiver, sendThread);
            sendThread.Stop();

            // After Stop, nothing listens on the port, so the connection is refused.
            Assert.Throws<SocketException>(() => Connect());

            sendThread.Start();
            try
            {
                using (var receiver = Connect())
                    ReceiveFrame(receiver, sendThread);
            }
            finally
            {
                sendThread.Stop();
            }
        }

        [Fact]
        public void PacesFramesToRefreshFPS()
        {
            var sendThread = new SendThread { Width = 64, Height = 36, RefreshFPS = 2 };
            sendThread.Start();
            try
            {
                long bytes = 0;
                using (var receiver = Connect())
                {
                    var stream = receiver.GetStream();
                    ReadLine(stream);
                    var buffer = new byte[65536];
                    var window = Stopwatch.StartNew();
                    // Poll waits at most 100 ms (100000 µs), so the loop re-checks the
                    // three-second window even when no data arrives.
                    while (window.ElapsedMilliseconds < 3000)
                        if (receiver.Client.Poll(100000, SelectMode.SelectRead))
                            bytes += stream.Read(buffer, 0, buffer.Length);
                }
                // Integer division drops a partially received frame.
                long frames = bytes / (64 * 36 * 4);
                // 2 fps over 3 s: the first frame at once, then one each 500 ms.
                Assert.InRange(frames, 1, 8);
            }
            finally
            {
                sendThread.Stop();
            }
        }

        [Fact]
        public void TriesNextFrameAfterCaptureFails()
        {
            // Capture throws on an 8-bit screen. Mono opens the display once per AppDomain, so a new
            // domain captures from its own 8-bit Xvfb.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1920x1080x8") { UseShellExecute = false, RedirectStandardOutput = true });
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            // The new domain's ApplicationBase is the folder holding SendThread's assembly, so the
            // domain can load it.
            var domain = AppDomain.CreateDomain("8-bit screen", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(SendThread).Assembly.Location) });
            try
            {
                // With -displayfd 1, Xvfb writes its display number to stdout. The environment is
                // process-wide, so the new domain sees this DISPLAY.
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
                domain.DoCallBack(SendWhileCaptureFails);
                // A count above one shows that the loop kept capturing after the first failure.
                Assert.True((int)domain.GetData("failures") > 1);
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("DISPLAY", display);
                xvfb.Kill();
            }
        }

        /// <summary>
        /// This runs inside the 8-bit domain, where Console.SetOut affects only that domain's
        /// output. At 10 fps, one second with a receiver connected gives about ten capture
        /// attempts. The failure count is passed back through the domain data.
        /// </summary>
        static void SendWhileCaptureFails()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            var sendThread = new SendThread { Width = 64, Height = 36, RefreshFPS = 10 };
            sendThread.Start();
            using (var receiver = new TcpClient("127.0.0.1", int.Parse(Environment.GetEnvironmentVariable("NDI_PORT"))))
                Thread.Sleep(1000);
            sendThread.Stop();
            AppDomain.CurrentDomain.SetData("failures", output.ToString().Split('\n').Count(line => line.Contains("depth not supported")));
        }

        [Fact]
        public void FrameHoldsScreenStripFromX170AtLeftEdge()
        {
            var sendThread = new SendThread();
            sendThread.Start();
            try
            {
                byte[] frame;
                using (var receiver = Connect())
                    frame = ReceiveFrame(receiver, sendThread);

                // Captured screen pixels are opaque; the rest of a new frame stays zero.
                var expected = Enumerable.Repeat((byte)255, 1570).Concat(Enumerable.Repeat((byte)0, 350)).ToArray();
                // Each row should have 1570 opaque pixels followed by 350 zero pixels, which is
                // 1920 in all. Alpha is byte 3 of each pixel, so pixel (x=0, y=1) is checked at
                // (1·1920+0)·4+3 = 7683.
                for (int y = 0; y < 1080; y++)
                    Assert.Equal(expected, Enumerable.Range(0, 1920).Select(x => frame[(y * 1920 + x) * 4 + 3]).ToArray());
            }
            finally
            {
                sendThread.Stop();
            }
        }
    }
}
