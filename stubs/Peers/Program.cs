// Stand-ins for a climate-monitor device and an SMTP server, used to run and test the console
// here: starts them from the command line and runs until killed.
using System;
using System.Threading;

namespace Peers {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length >= 3 && args.Length <= 4 && args[0] == "device") {
                DeviceHttp http = DeviceHttp.Start(args[1], int.Parse(args[2]));
                DeviceFtp ftp = DeviceFtp.Start(args[1], args.Length > 3 ? int.Parse(args[3]) : 21);
                Console.WriteLine("device http {0} ftp {1}", http.Port, ftp.Port);
            }
            else if (args.Length == 3 && args[0] == "smtp")
                Console.WriteLine("smtp {0}", SmtpServer.Start(args[1], int.Parse(args[2])).Port);
            else {
                Console.Error.WriteLine("usage: Peers.exe device <folder> <httpPort> [ftpPort]\n       Peers.exe smtp <folder> <port>");
                return 2;
            }
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
