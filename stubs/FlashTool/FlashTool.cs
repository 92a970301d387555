// Stand-in for the T22 loaders flashtool.exe ("<file>" ... -port=N) and t22loader.exe (-f "<file>" -p N):
// each stores the named file as the device's, in flashtool/COM<N>/ under the working folder, and exits 0;
// a missing file exits 2.
using System;
using System.IO;

static class FlashTool
{
    static int Main(string[] args)
    {
        string file = null, port = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-f") file = args[++i];
            else if (args[i] == "-p") port = args[++i];
            else if (args[i].StartsWith("-port=")) port = args[i].Substring(6);
            else if (!args[i].StartsWith("-")) file = args[i];
        }
        if (file == null || port == null || !File.Exists(file))
        {
            Console.Error.WriteLine("file not found: " + file);
            return 2;
        }
        string device = Path.Combine("flashtool", "COM" + port);
        Directory.CreateDirectory(device);
        File.Copy(file, Path.Combine(device, Path.GetFileName(file)), true);
        Console.WriteLine("Loaded " + Path.GetFileName(file) + " to COM" + port);
        return 0;
    }
}
