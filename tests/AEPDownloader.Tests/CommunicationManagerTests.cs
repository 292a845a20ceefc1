using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralnevan.Comm;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Utilities;
using Xunit;

namespace AEPDownloader.Tests
{
    public class CommunicationManagerTests
    {
        [Fact]
        public void ReadsVersionFreeMemoryAndCardThroughThePrinter()
        {
            using (Printer printer = new Printer(s => s.Capacity = 50000))
            using (CommunicationManager manager = new CommunicationManager(printer.Port()))
            {
                File.WriteAllBytes(Path.Combine(printer.Folder.Path, "ffs", "a.bin"), new byte[1000]);

                Assert.Equal("1.2.3", manager.GetCurrentVersion());
                Assert.Equal(49000, manager.Free("/ffs"));
                Assert.False(manager.IsCardInserted());
            }
        }

        [Fact]
        public void ScriptOutputLongerThanOneReplyComesInParts()
        {
            using (Printer printer = new Printer())
            using (CommunicationManager manager = new CommunicationManager(printer.Port()))
            {
                string result = manager.ExecuteScript("print(string.rep('ab', 1200))");

                Assert.Equal(new string('x', 2400).Replace("xx", "ab") + "\n", result);
            }

            // A first part in full, then no answer to the request for the next one.
            byte[] part = Encoding.ASCII.GetBytes(new string('a', 997));
            string crc = new CRC16Ccitt(CRC16Ccitt.InitialCrcValue.Zeros).ComputeChecksum(part).ToString("X4");
            using (OneReplyServer server = new OneReplyServer(Encoding.ASCII.GetBytes("#!LE997" + crc).Concat(part).ToArray()))
            using (CommunicationManager manager = new CommunicationManager(new TcpPort("127.0.0.1", server.PortNumber) { ResponseTimeout = 500 }))
            {
                Assert.Throws<CommunicationException>(() => manager.ExecuteScript("print(string.rep('a', 2000))"));
            }
        }

        [Fact]
        public void LogInAnswersThePasswordChallenge()
        {
            using (Printer printer = new Printer(s => s.Password = "s3cret"))
            using (CommunicationManager manager = new CommunicationManager(printer.Port()))
            {
                Assert.Equal("user", manager.GetCurrentUser());
                Assert.Throws<CommunicationException>(() => manager.SetCurrentUser("admin", "wrong"));
                Assert.Equal("user", manager.GetCurrentUser());

                manager.SetCurrentUser("admin", "s3cret");
                Assert.Equal("admin", manager.GetCurrentUser());
            }
        }

        [Fact]
        public void AReplyWithABadCrcFailsAndNoReplyTimesOut()
        {
            using (OneReplyServer badCrc = new OneReplyServer(Encoding.ASCII.GetBytes("#!MV0050000" + "1.2.3")))
            using (CommunicationManager manager = new CommunicationManager(new TcpPort("127.0.0.1", badCrc.PortNumber)))
            {
                Assert.Throws<CommunicationException>(() => manager.GetCurrentVersion());
            }

            using (OneReplyServer silent = new OneReplyServer(null))
            using (CommunicationManager manager = new CommunicationManager(new TcpPort("127.0.0.1", silent.PortNumber) { ResponseTimeout = 500 }))
            {
                Assert.Throws<TimeoutException>(() => manager.Free("/ffs"));
            }
        }

        [Fact]
        public void ScriptWithoutResultStillRunsOnThePrinter()
        {
            using (Printer printer = new Printer())
            using (CommunicationManager manager = new CommunicationManager(printer.Port()))
            {
                File.WriteAllText(Path.Combine(printer.Folder.Path, "ffs", "install.pkg"), "pkg");

                manager.ExecuteScriptNoResult("system.upgrade( '/ffs/install.pkg' )");

                Assert.True(Wait.For(() => File.Exists(Path.Combine(printer.Folder.Path, "installed", "install.pkg")), 5000));
            }
        }

        [Fact]
        public void TransferBatchWritesEveryFileInPartsAndReportsProgress()
        {
            using (Printer printer = new Printer())
            using (CommunicationManager manager = new CommunicationManager(printer.Port()))
            {
                byte[] first = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
                byte[] second = Enumerable.Range(0, 1200).Select(i => (byte)(i * 7)).ToArray();
                Queue<FileUtils.FileTransfer> queue = new Queue<FileUtils.FileTransfer>();
                queue.Enqueue(new FileUtils.FileTransfer("/ffs/first.bin", first));
                queue.Enqueue(new FileUtils.FileTransfer("/ffs/second.bin", second));
                List<int> progress = new List<int>();

                manager.TransferBatch(queue, (int value, ref bool cancel) => progress.Add(value));

                Assert.Equal(first, File.ReadAllBytes(Path.Combine(printer.Folder.Path, "ffs", "first.bin")));
                Assert.Equal(second, File.ReadAllBytes(Path.Combine(printer.Folder.Path, "ffs", "second.bin")));
                Assert.Equal(new[] { -3700, -2500, 997, 1994, 2500, -1200, 997, 1200 }, progress);
            }
        }
    }

    public class FileUtilsTests
    {
        [Fact]
        public void TheLockFileExistsUntilThePrinterTakesIt()
        {
            using (Printer printer = new Printer(s => s.LockDelay = 1500))
            {
                TcpPort port = printer.Port();
                Assert.False(FileUtils.Exists("/tmp/lock", port));

                FileUtils.Lock(port);
                Assert.True(FileUtils.Exists("/tmp/lock", port));
                Assert.True(Wait.For(() => !FileUtils.Exists("/tmp/lock", port), 5000));
            }
        }

        [Fact]
        public void CancellingAWriteClosesTheFileAndThrows()
        {
            using (Printer printer = new Printer())
            {
                TcpPort port = printer.Port();

                Assert.Throws<OperationCanceledException>(() =>
                    FileUtils.Write(new byte[3000], "/ffs/install.pkg", port, (int value, ref bool cancel) => cancel = value > 0));

                Assert.Equal(997, new FileInfo(Path.Combine(printer.Folder.Path, "ffs", "install.pkg")).Length);
                Assert.False(Directory.Exists(Path.Combine(printer.Folder.Path, "installed")));
                // The handle was given back: the next file gets a handle again and can be written.
                FileUtils.Write(new byte[5], "/ffs/next.bin", port, null);
            }
        }

        [Fact]
        public void CreatingAFolderTheDeviceRefusesThrows()
        {
            using (Printer printer = new Printer())
            {
                File.WriteAllText(Path.Combine(printer.Folder.Path, "ffs", "apps"), "a file where the folder should be");

                Assert.Throws<CommunicationException>(() => FileUtils.CreateDirectory("/ffs/apps/sa/", printer.Port()));
            }
        }
    }
}
