using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using NewTek;
using NewTek.NDI;

namespace Norvavia.NDI
{
    class Clock
    {
        /// <summary>QueryPerformanceCounter</summary>
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(ref long x);

        /// <summary>QueryPerformanceFrequency</summary>
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(ref long x);

        /// <summary>Timer Frequency</summary>
        long _timerFrequency;

        /// <summary>ApplicationStartupTime</summary>
        long _appStartupTickNs;

        /// <summary>インスタンス</summary>
        static Clock _instance = new Clock();

        /// <summary>インスタンスを返します</summary>
        public static Clock Instance { get { return _instance; } }

        /// <summary>コンストラクタ</summary>
        private Clock()
        {
            QueryPerformanceFrequency(ref _timerFrequency);
            // Must follow the frequency query, since GetTickNs divides by it; while this runs the
            // offset is still zero, so the stored value is the absolute time.
            _appStartupTickNs = GetTickNs();
        }

        /// <summary>Elapsed time (millisecond)</summary>
        public long GetTickMs()
        {
            return GetTickUs() / 1000;
        }

        /// <summary>Elapsed time (microsecond)</summary>
        public long GetTickUs()
        {
            return GetTickNs() / 1000;
        }

        /// <summary>Elapsed time (nanosecond)</summary>
        public long GetTickNs()
        {
            long t = 0;
            QueryPerformanceCounter(ref t);
            // Scales the raw counter to nanoseconds through double before subtracting the startup
            // offset, so results count from construction. With a 10 MHz counter, a tick of
            // 10,000,000 becomes 1,000,000,000 ns.
            return (long)((double)t * 1000 * 1000 * 1000 / _timerFrequency) - _appStartupTickNs;
        }
    }


    /// <summary>
    /// Create a thread to send images periodically.
    /// </summary>
    public class SendThread
    {
        /// <summary>Thread destroyed when event set</summary>
        ManualResetEvent _exitEvent = new ManualResetEvent(false);

        /// <summary>Thread object</summary>
        Thread _thread;

        /// <summary>Lock object</summary>
        object _lock = new object();

        /// <summary>Stop processing in thread procedure</summary>
        bool _stopProcessing;

        /// <summary>Screen refresh rate(fps)</summary>
        float _refreshFPS = 29.97f;

        /// <summary>Width of sending image</summary>
        int _width = 1920;

        /// <summary>Height of sending image</summary>
        int _height = 1080;

        /// <summary>AspectRatio of sending image</summary>
        float _aspectRatio = 16.0f / 9.0f;

        /// <summary>Frame rate numerator</summary>
        int _frameRateNumerator = 30000;

        /// <summary>Frame rate denominator</summary>
        int _frameRateDenominator = 1001;

        /// <summary>Thread priority</summary>
        ThreadPriority _threadPriority = ThreadPriority.Normal;

        /// <summary>
        /// 画面が更新される周期(fps)
        /// </summary>
        /// <remarks>
        /// 単位時間(秒)あたりの回数
        /// </remarks>
        public float RefreshFPS
        {
            get { return _refreshFPS; }
            set { _refreshFPS = value; }
        }

        /// <summary>
        /// Width of sending image
        /// </summary>
        public int Width
        {
            get { return _width;  }
            set { _width = value; }
        }

        /// <summary>
        /// Height of sending image
        /// </summary>
        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// AspectRatio of sending image
        /// </summary>
        public float AspectRatio
        {
            get { return _aspectRatio; }
            set { _aspectRatio = value; }
        }


        /// <summary>
        /// Frame rate numerator
        /// </summary>
        public int FrameRateNumerator
        {
            get { return _frameRateNumerator; }
            set { _frameRateNumerator = value; }
        }

        /// <summary>
        /// Frame rate denominator
        /// </summary>
        public int FrameRateDenominator
        {
            get { return _frameRateDenominator; }
            set { _frameRateDenominator = value; }
        }

        /// <summary>Thread Priority</summary>
        public ThreadPriority SendThreadPriority
        {
            get { return _threadPriority; }
            set { _threadPriority = value; }
        }

        // tick (us) at which the last image sending started.
        public long LastTick { get; private set; }

        // NDI send instance
        Sender _sendInstance = null;

        VideoFrame _videoFrame = null;

        Bitmap _bitmap = null;
        Graphics _graphics = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public SendThread()
        {
            ;
        }

        /// <summary>
        /// Start thread
        /// </summary>
        public void Start()
        {
            _exitEvent.Reset();
            _stopProcessing = false;

            String ComputerName = System.Net.Dns.GetHostName();

            var Group_Name    = $"{ComputerName} (F&F)";
            var Source_Name   = $"{ComputerName} (F&F_NDI)";

            // The source and group names are derived from the host name, so every machine
            // announces a distinct source.
            _sendInstance = new Sender(Source_Name, true, false, null, Group_Name);
            
            // Create a video frame that will hold one progressive frame.
            _videoFrame = new VideoFrame(_width, _height, _aspectRatio, _frameRateNumerator, _frameRateDenominator, NDIlib.frame_format_type_e.frame_format_type_progressive);
            
            // Register the bitmap to Graphics layer.
            _bitmap     = new Bitmap(_videoFrame.Width, _videoFrame.Height, _videoFrame.Stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, _videoFrame.BufferPtr);
            _graphics   = Graphics.FromImage(_bitmap);

            // create and setup the thread.
            _thread = new Thread(ThreadRoutine);
            // Priority is read once here, so changes to SendThreadPriority while running have no
            // effect until the next Start.
            _thread.Priority = SendThreadPriority;
            _thread.Start();
        }

        /// <summary>
        /// Stop thread
        /// </summary>
        public void Stop()
        {
            // Setting the event wakes a thread blocked in WaitOne; the flag also stops it between
            // the wait and a send.
            _exitEvent.Set();
            _stopProcessing = true;
            // Join must finish before the native objects below are released, because the thread
            // still uses them until it exits.
            _thread.Join();
            _thread = null;

            // Resources are released here only after the thread has ended; Stop assumes Start was
            // called first, as every field is dereferenced.
            _sendInstance.Dispose();
            _sendInstance = null;
            _videoFrame.Dispose();
            _videoFrame = null;
            _bitmap.Dispose();
            _bitmap = null;
            _graphics.Dispose();
            _graphics = null;
        }

        /// <summary>
        /// Thread proc
        /// </summary>
        void ThreadRoutine()
        {
            try
            {
                int timeout = 0;    // wait time (ms)
                // The first pass waits zero ms, so a frame is attempted immediately after Start.
                while (!_exitEvent.WaitOne(timeout))
                {
                    if (_stopProcessing)
                        break;

                    // キャプチャ開始時刻を取得する
                    long tickStartUs = Clock.Instance.GetTickUs();

                    // 画像を送信する
                    try
                    {
                        SendImage();
                    }
                    catch (Exception e)
                    {
                        // A capture or send that fails, as while the screen is locked, loses this
                        // frame only: the message is written and the next frame is tried on time.
                        Console.WriteLine(e.Message);
                    }

                    // 画像送信終了
                    long tickFinishUs = Clock.Instance.GetTickUs();

                    // 最後に送信した時刻
                    LastTick = tickStartUs;

                    // リフレッシュレートが 0fps ならレートを制御しない
                    if (RefreshFPS == 0.0f)
                    {
                        // Zero fps means no pacing: frames are captured back to back as fast as
                        // sending allows.
                        timeout = 0;
                    }
                    else
                    {
                        // 画像を送信するまでの時刻
                        timeout = (int)((
                                  tickStartUs + 1000.0 / RefreshFPS * 1000.0 - tickFinishUs
                                  ) / 1000.0);

                        // A send slower than the period gives a negative wait, which WaitOne would
                        // reject; clamping to zero sends the next frame at once.
                        if (timeout < 0)
                            timeout = 0;
                    }
                }
            }
            catch(Exception e)
            {
                // Any other exception ends the thread with only the message written; Stop still
                // joins it normally.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Send image 
        /// </summary>
        void SendImage()
        {
            // With no receiver the method sleeps 50 ms and returns, so the loop polls about every
            // 50 ms plus the computed wait instead of capturing.
            if (_sendInstance.GetConnections(10000) < 1)
            {
                // no connections on this sender, without anyone watching, we don't need to continue rendering, can delay a bit and try again
                Console.WriteLine("No current connections, so no rendering needed.");
                Thread.Sleep(50); // 50 ms delay before trying again
                return; // nothing to do, we won't rendering right now
            }

            // Copies a strip from the screen starting at screen x=170 into the frame's left edge,
            // 1570 pixels wide and as tall as the bitmap; pixels right of that strip keep whatever
            // the buffer already held.
            _graphics.CopyFromScreen(170, 0, 0, 0, new Size(1570, _bitmap.Height));
            _sendInstance.Send(_videoFrame);
        }
    }
}
