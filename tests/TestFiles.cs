using System;
using System.IO;

namespace Pelvotra.Tests
{
    static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pelvotra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewFile(string name, string text)
        {
            string file = Path.Combine(NewFolder(), name);
            File.WriteAllText(file, text);
            return file;
        }
    }
}
