// Stands in for the vehicle radio: a console program serving the radio's CoAP resources and RTP audio on a
// loopback address, printing what the client does and taking typed commands for what the radio's side does.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace RadioStandIn
{
    public static class Program
    {
        private const string _usage =
            "usage: Radio [GROUPS_FILE] [--address 127.0.0.x] [--rtp-port 5004] [--name NAME] [--zone LABEL]";

        private static readonly object _printLock = new object();

        private static void Print(string line)
        {
            lock (_printLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public static int Main(string[] args)
        {
            var address = IPAddress.Loopback;
            // The client's COMMAND_PORT.
            const int port = 5683;
            var rtpPort = 5004;
            var name = "Radio";
            var zone = "Zone 1";
            var groupsFile = Path.Combine(AppContext.BaseDirectory, "groups.txt");

            for (var i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
                try
                {
                    switch (args[i])
                    {
                        case "--address":
                            address = IPAddress.Parse(Value());
                            break;
                        case "--rtp-port":
                            rtpPort = int.Parse(Value());
                            break;
                        case "--name":
                            name = Value();
                            break;
                        case "--zone":
                            zone = Value();
                            break;
                        case "-h":
                        case "--help":
                            Print(_usage);
                            Print(RadioDevice.Usage);
                            return 0;
                        default:
                            if (args[i].StartsWith("--"))
                            {
                                throw new ArgumentException($"unknown option {args[i]}");
                            }
                            groupsFile = args[i];
                            break;
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    Console.Error.WriteLine($"{e.Message}\n{_usage}");
                    return 2;
                }
            }

            if (!IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine($"{address} is not a loopback address; the radio stand-in only listens on loopback");
                return 2;
            }

            RadioDevice radio;
            try
            {
                radio = new RadioDevice(address, port, rtpPort, name, zone, GroupList.Read(groupsFile), Print);
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            var quit = new ManualResetEventSlim();
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                quit.Set();
            });
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quit.Set();
            };

            // Standard input is read on its own thread; at its end the radio keeps running until quit or a signal.
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (!radio.Command(line))
                    {
                        quit.Set();
                        return;
                    }
                }
            }) { IsBackground = true, Name = "stdin" }.Start();

            quit.Wait();
            radio.Dispose();
            Print("radio stopped");
            return 0;
        }
    }
}
