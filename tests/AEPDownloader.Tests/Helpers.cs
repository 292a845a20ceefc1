using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share ports, the discovery port, Trace listeners and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AEPDownloader.Tests
{
    /// <summary>
    /// A temporary folder that is deleted on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; private set; }

        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aep-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string File(string relative)
        {
            return System.IO.Path.Combine(Path, relative);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The printer stand-in, started in-process on a free port with its folder in a TempFolder.
    /// </summary>
    public sealed class Printer : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        public readonly PrinterStub.PrinterStub Stub;

        public Printer(Action<PrinterStub.PrinterStub> setup = null)
        {
            Stub = new PrinterStub.PrinterStub(Folder.Path) { Port = 0 };
            if (setup != null) setup(Stub);
            Stub.Start();
        }

        public Ralnevan.Comm.Ports.TcpPort Port()
        {
            return new Ralnevan.Comm.Ports.TcpPort("127.0.0.1", Stub.Port);
        }

        public void Dispose()
        {
            Stub.Dispose();
            Folder.Dispose();
        }
    }

    public static class Wait
    {
        public static bool For(Func<bool> condition, int milliseconds = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// A TCP peer that answers the first message it gets with fixed bytes, or never when null.
    /// </summary>
    public sealed class OneReplyServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public int PortNumber { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public OneReplyServer(byte[] reply)
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    Socket socket = _listener.AcceptSocket();
                    socket.Receive(new byte[1024]);
                    if (reply != null) socket.Send(reply);
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
