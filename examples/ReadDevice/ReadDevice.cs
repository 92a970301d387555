// Example: ReadDevice <firmware file> <port>
// Reads the firmware file's tail, then asks the T23 on the port for its version.
using System;
using System.Threading;
using Pelvotra.Auxiliary;
using Pelvotra.Core;

static class ReadDevice
{
    static void Main(string[] args)
    {
        var firmware = new FWInfo(args[0]);
        if (firmware.IsValidTail())
        {
            Console.WriteLine("Firmware " + firmware.Version + " for " + FWInfo.FWTargetDevice.ToString(firmware.TargetDevice)
                + ", built " + firmware.BuildDate);
        }
        else
        {
            Console.WriteLine("No valid firmware tail in " + args[0]);
        }

        using (var device = new ConnectedT23(args[1]))
        {
            SerialDataReceivedPump.Start(device.Port);
            device.SendCommand("VERSION", false, true);
            SpinWait.SpinUntil(() => !string.IsNullOrEmpty(device.IMEI), 5000);
            Console.WriteLine("Name: " + device.Name);
            Console.WriteLine("Firmware: " + device.Firmware);
            Console.WriteLine("IMEI: " + device.IMEI);
        }
    }
}
