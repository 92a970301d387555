// Stand-in for a Pocket device: its state (memory, logs, firmware) kept in a folder per serial number,
// shared by the Navigil HID binding stand-in and the flasher stand-in.
using System;
using System.IO;
using System.Linq;
using System.Text;

public static class PocketDevice
{
    public static string Folder(string serial)
    {
        string folder = Path.Combine(Path.GetTempPath(), "pocket-stand-in", new string(serial.Where(char.IsLetterOrDigit).ToArray()));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string MemoryFile(string serial, string address)
    {
        return Path.Combine(Folder(serial), "mem_" + address.ToUpperInvariant() + ".bin");
    }

    /// <summary>Runs a command on the device and returns its reply; every command is noted in the event log.</summary>
    public static string Execute(string serial, string command)
    {
        File.AppendAllText(Path.Combine(Folder(serial), "events.log"), command + "\n");
        string cmd = command.Trim().ToUpperInvariant();
        if (cmd == "VERSION")
        {
            return "Pocket: FW: " + Firmware(serial) + ", LD: " + (File.Exists(MemoryFile(serial, "70580032")) ? "landmarks" : "none")
                + ", LF: none, GSM: none, IMEI: " + Imei(serial) + ", IMSI: 24400" + Imei(serial).Substring(5) + ", ";
        }
        if (cmd == "ZOF")
        {
            return "Programming firmware started";
        }
        if (cmd == "ZUT70340000")
        {
            return "E29 E28";
        }
        return "OK " + command.Trim();
    }

    public static string Firmware(string serial)
    {
        string file = MemoryFile(serial, "70200000");
        return File.Exists(file) ? "2." + (new FileInfo(file).Length % 100).ToString("D2") : "1.00";
    }

    public static string Imei(string serial)
    {
        string digits = string.Concat(Encoding.ASCII.GetBytes(serial).Select(b => (b % 10).ToString()));
        return ("35" + digits + "0000000000000").Substring(0, 15);
    }

    /// <summary>The bytes of a log read with a flasher option: the event logs hold the commands run;
    /// a read at an address gives the memory there; any other log names itself and the device.</summary>
    public static byte[] Log(string serial, string option, string address)
    {
        string events = Path.Combine(Folder(serial), "events.log");
        if (option.StartsWith("rev") && File.Exists(events))
        {
            return File.ReadAllBytes(events);
        }
        string memory = MemoryFile(serial, address ?? option);
        return File.Exists(memory) ? File.ReadAllBytes(memory) : Encoding.ASCII.GetBytes(option + " " + serial + "\n");
    }
}
