// Stand-in for the host-bridge program (not the real one): the application that holds the
// monitor's hub through the host bridge, and that NORSAVEX closes and restores by messages on the
// "hostbridge" pipe. "HostBridge LOGFILE [COUNT]" appends each message it is told (DestoryApp,
// CreateApp) as a line to LOGFILE, and ends after COUNT messages (default: runs until killed).
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: HostBridge LOGFILE [COUNT]");
            return 1;
        }
        int count = args.Length > 1 ? int.Parse(args[1]) : int.MaxValue;
        using (var server = new NamedPipeServerStream("hostbridge", PipeDirection.InOut))
        {
            Console.WriteLine("listening");
            for (int i = 0; i < count; i++)
            {
                server.WaitForConnection();
                var buffer = new byte[256];
                var message = new StringBuilder();
                int read;
                while ((read = server.Read(buffer, 0, buffer.Length)) > 0)
                    message.Append(Encoding.UTF8.GetString(buffer, 0, read));
                File.AppendAllText(args[0], message + Environment.NewLine);
                server.Disconnect();
            }
        }
        return 0;
    }
}
