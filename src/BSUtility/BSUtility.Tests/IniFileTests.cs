/*
 * Tests IniFile reading and writing against real files on disk: values written can be read back,
 * and a bare file name resolves beside the executable. They also check that missing files,
 * sections or keys read as empty, that writes replace a value where it stands, that sections stay
 * separate, and that matching ignores case. xUnit creates a new class instance for each test and
 * disposes it afterwards, so every test gets its own temp path and its file is deleted when the
 * test ends.
 */
using System;
using System.IO;
using BSUtility;
using Xunit;

namespace BSUtility.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each instance gives each test a fresh file, so no test sees content left
        /// by another.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "bsutility-" + Guid.NewGuid().ToString("N") + ".ini");

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so tests that never create one still
            // dispose cleanly.
            File.Delete(path);
        }

        [Fact]
        public void ReadsBackWhatWasWritten()
        {
            IniFile ini = new IniFile(path);
            ini.Write("FromAppLauncher", "0", "ScreenShot");
            ini.Write("VCredist2017", "1", "General Settings");

            Assert.Equal("0", ini.Read("FromAppLauncher", "ScreenShot"));
            // A second, separate IniFile reads the value, showing that the write reached the file
            // rather than staying in the first instance.
            Assert.Equal("1", new IniFile(path).Read("VCredist2017", "General Settings"));
        }

        [Fact]
        public void BareNameIsTheFileBesideTheExe()
        {
            string name = Path.GetFileName(path);
            // Only a file name is passed, and the test expects it to resolve against the
            // application base directory rather than the working directory.
            new IniFile(name).Write("path", @"C:\ProgramData\", "Path");
            try
            {
                Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)));
                Assert.Equal(@"C:\ProgramData\", new IniFile(name).Read("path", "Path"));
            }
            finally
            {
                // Dispose deletes only the temp path, so this copy beside the executable is
                // removed here.
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
            }
        }

        [Fact]
        public void MissingFileSectionOrKeyReadsEmpty()
        {
            IniFile ini = new IniFile(path);
            Assert.Equal(string.Empty, ini.Read("VCredist2017", "General Settings"));

            // The commented-out count line must not count as a key, the section multiple_conn does
            // not exist, and RPCType lives only under General Settings.
            File.WriteAllLines(path, new[] { "[General Settings]", "RPCType=host", "; count=3" });
            Assert.Equal(string.Empty, ini.Read("VCredist2017", "General Settings"));
            Assert.Equal(string.Empty, ini.Read("count", "multiple_conn"));
            Assert.Equal(string.Empty, ini.Read("RPCType", "ScreenShot"));
        }

        [Fact]
        public void WriteReplacesTheValueInPlace()
        {
            // The spaces around '=' must not stop the key from matching.
            File.WriteAllLines(path, new[] { "[ScreenShot]", "AccessToken=abc", "FromAppLauncher = 1", "ProxyTopic=topic" });

            new IniFile(path).Write("FromAppLauncher", "0", "ScreenShot");

            Assert.Equal(new[] { "[ScreenShot]", "AccessToken=abc", "FromAppLauncher=0", "ProxyTopic=topic" }, File.ReadAllLines(path));
        }

        [Fact]
        public void SectionsAreKeptApart()
        {
            File.WriteAllLines(path, new[] { "[General Settings]", "RPCType=host", "", "[multiple_conn]", "count=2" });
            IniFile ini = new IniFile(path);

            ini.Write("count", "0", "General Settings");

            // The new key is appended at the end of its own section, before the blank separator
            // line, not at the end of the file.
            Assert.Equal(new[] { "[General Settings]", "RPCType=host", "count=0", "", "[multiple_conn]", "count=2" }, File.ReadAllLines(path));
            Assert.Equal("2", ini.Read("count", "multiple_conn"));
            Assert.Equal("0", ini.Read("count", "General Settings"));
        }

        [Fact]
        public void NamesMatchWithoutRegardToCase()
        {
            File.WriteAllLines(path, new[] { "[general settings]", "rpctype=hybrid" });
            IniFile ini = new IniFile(path);

            Assert.Equal("hybrid", ini.Read("RPCType", "General Settings"));

            ini.Write("RPCTYPE", "viewer", "GENERAL SETTINGS");
            // Still two lines, so the existing key was replaced despite the different case rather
            // than a new section or key being added.
            Assert.Equal(2, File.ReadAllLines(path).Length);
            Assert.Equal("viewer", ini.Read("rpctype", "general settings"));
        }
    }
}
