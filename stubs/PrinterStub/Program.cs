// Stand-in for a network label printer, for development and tests. This is not the printer's firmware.
using System;
using System.Threading;

namespace PrinterStub
{
    public static class Program
    {
        private const string Usage =
            "Usage: PrinterStub.exe <folder> [--port N] [--capacity BYTES] [--card BYTES] [--password PW] [--device-id ID] [--lock-delay MS]";

        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 == 0 || args[0].StartsWith("--"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            PrinterStub stub = new PrinterStub(args[0]);
            for (int i = 1; i < args.Length; i += 2)
            {
                string value = args[i + 1];
                long number;
                bool ok = long.TryParse(value, out number) && number >= 0;
                switch (args[i])
                {
                    case "--port": ok &= number <= 65535; stub.Port = (int)number; break;
                    case "--capacity": stub.Capacity = number; break;
                    case "--card": stub.CardCapacity = number; break;
                    case "--lock-delay": ok &= number <= int.MaxValue; stub.LockDelay = (int)number; break;
                    case "--password": stub.Password = value; ok = true; break;
                    case "--device-id": stub.DeviceId = value; ok = true; break;
                    default: ok = false; break;
                }
                if (!ok)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            stub.Start();
            Console.WriteLine("PrinterStub serving {0} on 127.0.0.1:{1} (TCP), discovery on UDP 19541", args[0], stub.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
