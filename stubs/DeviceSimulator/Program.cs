// Simulated devices for trying the client without them: a CR100 meter and an RC110 dose-badge
// reader. Neither device is to be had here, so this program stands in for them on this machine,
// answering on a loopback TCP port where the stand-ins look for devices:
//   mono DeviceSimulator.exe meter <folder> <port>
//     lays out the meter's drive in <folder> (its settings file "setting", the "factory" settings
//     and two measurements in "SPL") and answers the meter's commands on <port>. The client finds
//     it with LANLELIA_USB2_DRIVES=<folder>@<port> (USB2); the client makes no TCP/IP
//     instrument record.
//   mono DeviceSimulator.exe reader <port>
//     answers as an RC110 reader holding two dose-badge measurements. The client finds it with
//     FTD2XX_NET_DEVICES="Dose Badge Reader@<port>".
// Port 0 takes a free port; the setting to use is printed. The program runs until it is stopped
// (Ctrl+C). The tests run the same classes in their own process.
using System;
using System.Threading;

namespace DeviceSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            SimulatedDevice device;
            if (args.Length == 3 && args[0] == "meter" && int.TryParse(args[2], out port))
            {
                Meter meter = new Meter();
                meter.LayOutDrive(args[1]);
                device = new SimulatedDevice(meter.Answer, port);
                Console.WriteLine("LANLELIA_USB2_DRIVES=" + meter.Drive + "@" + device.Port);
            }
            else if (args.Length == 2 && args[0] == "reader" && int.TryParse(args[1], out port))
            {
                device = new SimulatedDevice(new Reader().Answer, port);
                Console.WriteLine("FTD2XX_NET_DEVICES=Dose Badge Reader@" + device.Port);
            }
            else
            {
                Console.WriteLine("usage: DeviceSimulator meter <folder> <port> | reader <port>");
                return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
