// Stand-in for NewTek's NDI SDK and its C# wrapper, which no package registry serves.
// It keeps the members that Norvavia.NDI calls and carries video over loopback TCP instead of
// NDI: the sender listens on 127.0.0.1 at the port in NDI_PORT (5960 when unset), writes its
// source name and "\n" to each receiver that connects, then every frame's raw BGRA bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NewTek
{
    public static class NDIlib
    {
        public enum frame_format_type_e
        {
            frame_format_type_progressive = 1,
        }
    }
}

namespace NewTek.NDI
{
    /// <summary>One video frame in an unmanaged, zero-filled BGRA buffer.</summary>
    public class VideoFrame : IDisposable
    {
        public VideoFrame(int width, int height, float aspectRatio, int frameRateNumerator, int frameRateDenominator, NDIlib.frame_format_type_e format)
        {
            Width = width;
            Height = height;
            Stride = width * 4;
            int size = Stride * height;
            BufferPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, BufferPtr, size);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Stride { get; private set; }
        public IntPtr BufferPtr { get; private set; }

        public void Dispose()
        {
            if (BufferPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(BufferPtr);
            BufferPtr = IntPtr.Zero;
        }
    }

    /// <summary>Sends frames to every receiver connected to its loopback port.</summary>
    public class Sender : IDisposable
    {
        readonly string _sourceName;
        readonly TcpListener _listener;
        readonly List<TcpClient> _receivers = new List<TcpClient>();
        byte[] _data = new byte[0];

        public Sender(string sourceName, bool clockVideo = true, bool clockAudio = false, string failover = null, string groups = null)
        {
            _sourceName = sourceName;
            string port = Environment.GetEnvironmentVariable("NDI_PORT");
            _listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 5960 : int.Parse(port));
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }

        /// <summary>How many receivers are connected now; it does not wait for one.</summary>
        public int GetConnections(int timeoutMs)
        {
            while (_listener.Pending())
            {
                TcpClient client = _listener.AcceptTcpClient();
                // A receiver that stops reading is dropped after a second instead of blocking Send.
                client.SendTimeout = 1000;
                if (Write(client, System.Text.Encoding.UTF8.GetBytes(_sourceName + "\n")))
                    _receivers.Add(client);
                else
                    client.Close();
            }
            // A receiver that hung up reads as readable with nothing to read.
            _receivers.RemoveAll(c => c.Client.Poll(0, SelectMode.SelectRead) && c.Client.Available == 0 && Drop(c));
            return _receivers.Count;
        }

        public void Send(VideoFrame frame)
        {
            if (_data.Length != frame.Stride * frame.Height)
                _data = new byte[frame.Stride * frame.Height];
            Marshal.Copy(frame.BufferPtr, _data, 0, _data.Length);
            _receivers.RemoveAll(c => !Write(c, _data) && Drop(c));
        }

        public void Dispose()
        {
            _receivers.ForEach(c => c.Close());
            _receivers.Clear();
            _listener.Stop();
        }

        static bool Write(TcpClient client, byte[] data)
        {
            try
            {
                client.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        static bool Drop(TcpClient client)
        {
            client.Close();
            return true;
        }
    }
}
