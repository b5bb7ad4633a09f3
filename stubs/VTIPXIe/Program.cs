// Stand-in for the PXIe server VTIPXIe.exe, which drives PXIe hardware and cannot be had here.
// It reports its arguments, listens on 127.0.0.1 at the --port=N it is given and runs until it is
// killed. It speaks no protocol and drives no hardware. Without a usable port it writes the
// reason to stderr and exits with a non-zero code, as a server that stops on its own.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VTIPXIe
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("VTIPXIe stand-in started with: " + string.Join(" ", args));

            string portArg = args.FirstOrDefault(arg => arg.StartsWith("--port="));
            int port;
            if (portArg == null || !int.TryParse(portArg.Substring("--port=".Length), out port))
            {
                Console.Error.WriteLine("missing or invalid --port=N");
                return 1;
            }

            TcpListener listener;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentOutOfRangeException)
            {
                Console.Error.WriteLine(string.Format("cannot listen on port {0}: {1}", port, ex.Message));
                return 2;
            }

            // accept and close connections until the service kills this process
            while (true)
            {
                listener.AcceptTcpClient().Close();
            }
        }
    }
}
