// Stand-in for the vendor's Pocket flasher program (TG2-PC-Flasher_v1_3_1.exe): the argument forms
// ConnectedPocket passes, on the device state kept by PocketDevice.
using System;
using System.IO;
using System.Linq;

static class Flasher
{
    static readonly string[] ReadOptions = { "--rev0", "--rev1", "--rfl0", "--rfl1", "--rbb", "--read", "-r" };

    static int Main(string[] args)
    {
        Func<string, string> value = name => args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1).Trim('"')).FirstOrDefault();
        string serial = value("--snum") ?? "";
        string command = value("-c");
        if (command != null)
        {
            Console.WriteLine("Executing...");
            Console.WriteLine(PocketDevice.Execute(serial, command));
            return 0;
        }

        Console.WriteLine("Connecting...");
        string address = (value("--addr") ?? value("-a") ?? "").Split('-')[0];
        string write = value("--write");
        try
        {
            if (write != null)
            {
                if (!File.Exists(write))
                {
                    return Fail();
                }
                Console.WriteLine("Processing...");
                File.Copy(write, PocketDevice.MemoryFile(serial, address), true);
                Console.WriteLine("Ready, " + new FileInfo(write).Length + " bytes written at " + address);
                return 0;
            }
            string option = ReadOptions.FirstOrDefault(o => value(o) != null);
            if (option == null)
            {
                return Fail();
            }
            Console.WriteLine("Processing...");
            byte[] log = PocketDevice.Log(serial, option.TrimStart('-'), address == "" ? null : address);
            File.WriteAllBytes(value(option), log);
            Console.WriteLine("Ready, " + log.Length + " bytes read");
            return 0;
        }
        catch (IOException)
        {
            return Fail();
        }
    }

    static int Fail()
    {
        Console.WriteLine("Operation failed, error code 80");
        return 80;
    }
}
