/*
 * Serves HTTP on a free loopback port for the plug-in tests. A background thread takes one request
 * at a time, numbers it by incrementing the shared counter, answers with the status from statusFor
 * and closes the response. Dispose closes the listener, which makes GetContext throw and ends the
 * thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BeaconChecker.Tests
{
    /// <summary>
    /// HTTP server on 127.0.0.1 that answers the n-th request (from 1) with the status code that
    /// statusFor gives, and counts the requests.
    /// </summary>
    sealed class BeaconServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requests;

        public BeaconServer(Func<int, int> statusFor)
        {
            Address = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        // The first request gets 1. The count is written here on the server thread
                        // and read through Volatile.Read in Requests on the test thread.
                        context.Response.StatusCode = statusFor(Interlocked.Increment(ref requests));
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public string Address { get; }

        public int Requests => Volatile.Read(ref requests);

        public static int FreePort()
        {
            // Port 0 makes the system choose an unused port, which is read and then released for
            // the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
