/*
 * Waits until both listening ports can be bound, starts the global services, and then runs a
 * Windows Forms message loop with no form. When that loop ends, it stops the services.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PrilaNor.Service;
using PrilaNor.Web;

namespace PrilaNor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // After a restart, the previous instance may still hold the ports while it exits.
            WaitForPort(GlobalWebServer.Port);
            WaitForPort(WebSocketManager.Port);
            GlobalServices.Initialize();
            // Wait blocks until startup finishes; a failure surfaces here wrapped in an
            // AggregateException and ends Main.
            GlobalServices.StartAsync().Wait();
            // With no form, Run returns only when Application.Exit is called.
            Application.Run();
            GlobalServices.Stop();
        }

        private static void WaitForPort(int port)
        {
            // Gives up after 30 seconds: past the deadline the filter below no longer matches, and
            // the SocketException leaves Main.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    listener.Stop();
                    return;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse && DateTime.UtcNow < deadline)
                {
                    listener.Stop();
                    Thread.Sleep(250);
                }
            }
        }
    }
}
