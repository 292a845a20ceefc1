using System.Diagnostics;
using System.IO;
using Ralnevan.Log;
using Xunit;

namespace AEPDownloader.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void SaveThenReadGivesTheValuesBackFromAFolderNamedWithABackslash()
        {
            using (TempFolder folder = new TempFolder())
            {
                string path = folder.File("TELRIVIA\\AEPDownloader/configuration.xml");
                AppConfig.AppConfig config = AppConfig.AppConfig.GetInstance();
                config.TransferType = 1;
                config.Port = "127.0.0.1|DC2|CL4NX|9101";
                config.PortNumber = 9101;
                config.Language = "de-DE";
                config.Save(path);

                config.TransferType = -1;
                config.Port = string.Empty;
                config.PortNumber = 9100;
                config.Language = string.Empty;
                config.Read(path);

                Assert.Equal(1, config.TransferType);
                Assert.Equal("127.0.0.1|DC2|CL4NX|9101", config.Port);
                Assert.Equal(9101, config.PortNumber);
                Assert.Equal("de-DE", config.Language);
            }
        }

        [Fact]
        public void ReadReplacesAnInvalidPortNumberAndTransferType()
        {
            using (TempFolder folder = new TempFolder())
            {
                string path = folder.File("configuration.xml");
                File.WriteAllText(path, "<Configuration><TransferType>x</TransferType><PortNumber>70000</PortNumber></Configuration>");

                AppConfig.AppConfig config = AppConfig.AppConfig.GetInstance();
                config.Read(path);

                Assert.Equal(-1, config.TransferType);
                Assert.Equal(9100, config.PortNumber);
            }
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void InfoLinesAreWrittenOnlyAtInfoLevelAndAnEmptyPathTurnsTheFileOff()
        {
            using (TempFolder folder = new TempFolder())
            {
                string path = folder.File("test.log");
                Logger.SetLogfilePath(path);
                try
                {
                    Logger.Level = TraceLevel.Error;
                    Logger.WriteLineInfo("hidden");
                    Logger.Level = TraceLevel.Info;
                    Logger.WriteLineInfo("shown");
                    Logger.WriteLineVerbose("too detailed");
                }
                finally
                {
                    Logger.SetLogfilePath(string.Empty);
                    Logger.Level = TraceLevel.Error;
                }
                Logger.WriteLine("after");

                string log = File.ReadAllText(path);
                Assert.Contains("shown", log);
                Assert.DoesNotContain("hidden", log);
                Assert.DoesNotContain("too detailed", log);
                Assert.DoesNotContain("after", log);
            }
        }

        [Fact]
        public void ANewPathTakesTheLogFromTheOldOne()
        {
            using (TempFolder folder = new TempFolder())
            {
                Logger.SetLogfilePath(folder.File("first.log"));
                Logger.SetLogfilePath(folder.File("second.log"));
                Logger.WriteLine("moved");
                Logger.SetLogfilePath(string.Empty);

                Assert.False(File.Exists(folder.File("first.log")) && File.ReadAllText(folder.File("first.log")).Contains("moved"));
                Assert.Contains("moved", File.ReadAllText(folder.File("second.log")));
            }
        }
    }
}
