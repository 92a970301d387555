/*
 * Makes unique folders and files under a pelvotra-tests temp folder, and polls conditions. WaitFor
 * fails the test with "timed out" after 20 s by default.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Pelvotra.Tests
{
    static class TestHelpers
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

        public static void WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            Assert.True(SpinWait.SpinUntil(condition, milliseconds), "timed out");
        }
    }
}
