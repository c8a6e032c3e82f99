/*
 * Starts a SendThread, prints the address it serves, blocks until Enter is pressed, then stops the
 * thread.
 */
using System;
using Norvavia.NDI;

namespace Example
{
    class Program
    {
        static void Main()
        {
            var sendThread = new SendThread();
            sendThread.Start();

            string port = Environment.GetEnvironmentVariable("NDI_PORT");
            // The port shown follows the same fallback as Sender: NDI_PORT when it is set and
            // non-empty, otherwise 5960.
            Console.WriteLine($"Sending the screen on 127.0.0.1:{(string.IsNullOrEmpty(port) ? "5960" : port)}; press Enter to stop.");
            Console.ReadLine();

            sendThread.Stop();
        }
    }
}
