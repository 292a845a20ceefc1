/*
 * Unit tests for port handling, run against in-process peers and files instead of hardware.
 * Port.CreatePort and PortItem are tested by parsing alone. USB printers are read from a device
 * list file that the CSSUSBPRINT_DEVICES environment variable points to, and a DC2 send to one is
 * written to a file in that list's folder. Network sends and discovery use Printer stubs on free
 * loopback ports. Each test puts back the logger path or environment variable it changed in a
 * finally block, because the tests run one after another and share that state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ralnevan.Comm;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Ports.Network;
using Ralnevan.Log;
using Xunit;

namespace AEPDownloader.Tests
{
    public class PortTests
    {
        private const string UsbPath = "\\\\?\\usb#vid_1234&pid_0122#0001#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

        [Fact]
        public void CreatePortChoosesTheKindFromTheName()
        {
            // "COM3" makes a serial port, whose constructor Mono does not implement.
            Assert.IsType<TcpPort>(Port.CreatePort("127.0.0.1", string.Empty));
            // Each kind of name leads to a different outcome.
            Assert.Throws<NotImplementedException>(() => Port.CreatePort("COM3", string.Empty));
            // A host name that is neither an IP address nor a serial name gives null rather than
            // an exception.
            Assert.Null(Port.CreatePort("printer.local", string.Empty));
            Assert.Throws<ArgumentException>(() => Port.CreatePort(string.Empty, string.Empty));
        }

        [Fact]
        public void PortItemRoundTripsItsSavedString()
        {
            // The saved form has '|'-separated fields: address, channel, model and port number.
            PortItem item = new PortItem("127.0.0.1|DC2|CL4NX|9101");

            Assert.Equal(ClientInfo.CommandChannelType.DC2, item.TransferType);
            Assert.Equal(9101, ((TcpPort)item.Port).PortNumber);
            Assert.Equal("127.0.0.1|DC2|CL4NX|9101", item.Serialize());
            // ToString reads as model:address [port number], which differs from the saved form.
            Assert.Equal("CL4NX:127.0.0.1 [9101]", item.ToString());
            // This item has only an address and a channel and no port number, yet it is still
            // equal, so equality does not depend on the fields it lacks.
            Assert.Equal(item, new PortItem("127.0.0.1|AEP"));
        }

        [Fact]
        public void SerialPortsAreNotFoundWithoutSetupApi()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The logger is pointed at a file in the temp folder so the failure message can be
                // read back from it.
                Logger.SetLogfilePath(folder.File("serial.log"));
                try
                {
                    Assert.Empty(SerialPort.GetPorts());
                }
                finally
                {
                    // The path is cleared before the folder is deleted, so later logging does not
                    // go to a file that no longer exists.
                    Logger.SetLogfilePath(string.Empty);
                }
                Assert.Contains("Failed to get available ports.", File.ReadAllText(folder.File("serial.log")));
            }
        }

        [Fact]
        public void UsbPrintersAreListedByPidAndReachedByDc2()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Two devices are listed. Only the first has the product id the search looks for;
                // the second has a different one.
                File.WriteAllLines(folder.File("devices.txt"), new[]
                {
                    UsbPath + "|CL4NX|290|0001|false",
                    "\\\\?\\usb#vid_1234&pid_9999#0002#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}|Other|293|0002|true"
                });
                // With the variable set, the USB enumeration reads its devices from this file.
                Environment.SetEnvironmentVariable("CSSUSBPRINT_DEVICES", folder.File("devices.txt"));
                try
                {
                    List<TELRIVIAPrinterPort> printers = TELRIVIAPrinterPort.SATOUSBPrinters();
                    Assert.Equal(new[] { "CL4NX" }, printers.Select(p => p.Name));
                    Assert.Equal(TELRIVIAPrinterPort.USB_PID.CL4NX_203dpi, printers[0].PID);
                    // When a filter list holds only a different product id, no printers come back.
                    Assert.Empty(TELRIVIAPrinterPort.SATOUSBPrinters(new List<TELRIVIAPrinterPort.USB_PID> { TELRIVIAPrinterPort.USB_PID.PW_203dpi }));

                    // The path is upper-cased and still resolves to the listed device, so matching
                    // ignores case. An AEP request is still switched to DC2 for USB.
                    PortItem item = new PortItem(UsbPath.ToUpper() + "|AEP");
                    Assert.Equal(ClientInfo.CommandChannelType.DC2, item.TransferType);
                    Assert.Equal("CL4NX (0001) [USB]", item.PortDisplayName);

                    File.WriteAllText(folder.File("my(label)#1.pkg"), "package");
                    Assert.True(DC2Transfer.SendFile(folder.File("my(label)#1.pkg"), item.Port, null));
                    // The name sent is the file name without '(', ')' and '#', so
                    // "my(label)#1.pkg" becomes "mylabel1.pkg". It is followed by the byte count
                    // (7 for "package") and then the contents.
                    Assert.Equal("\x12" + "DA,mylabel1.pkg,7,package", File.ReadAllText(folder.File("0001.bin")));

                    // The printer goes away after the header: the send reports failure.
                    Assert.False(DC2Transfer.SendFile("unplugged.pkg", new MemoryStream(new byte[10]), item.Port,
                        (int value, ref bool cancel) => { if (value < 0) Directory.Delete(folder.Path, true); }));
                }
                finally
                {
                    // The variable is cleared even if an assertion failed, so later tests do not
                    // enumerate from a deleted file.
                    Environment.SetEnvironmentVariable("CSSUSBPRINT_DEVICES", null);
                }
            }
        }

        [Fact]
        public void Dc2SendsAStreamUnderItsNewNameToANetworkPrinter()
        {
            using (Printer printer = new Printer())
            {
                // 70000 bytes of the repeating pattern 0..255, so any lost or reordered part shows
                // up in the byte comparison.
                byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
                List<int> progress = new List<int>();

                // The last argument overrides the name. The printer stores the data as
                // renamed.pkg, and the first argument's name goes unused.
                Assert.True(DC2Transfer.SendFile("ignored.pkg", new MemoryStream(data), printer.Port(),
                    (int value, ref bool cancel) => progress.Add(value), "renamed.pkg"));

                string kept = Path.Combine(printer.Folder.Path, "renamed.pkg");
                // The printer holds the file open until its last part is written.
                Assert.True(Wait.For(() => { try { return File.ReadAllBytes(kept).SequenceEqual(data); } catch (IOException) { return false; } }, 5000));
                // The callback first gets the negated total (-70000) and ends on the positive
                // total once everything is sent.
                Assert.Equal(-70000, progress[0]);
                Assert.Equal(70000, progress.Last());
            }
        }
    }

    public class DiscoveryTests
    {
        [Fact]
        public void ScanListsEachKnownPrinterOnceWithItsChannel()
        {
            ClientInfoCollection found;
            using (Printer aep = new Printer())
            using (Printer dc2 = new Printer(s => s.DeviceId = "CL4NX"))
            using (Printer unknown = new Printer(s => s.DeviceId = "XYZ 1000"))
            {
                // Scans loopback with three stubs running. The stub with the unrecognised device
                // id is left out, so only two entries come back.
                found = TcpPort.GetPortNames(System.Net.IPAddress.Loopback);

                Assert.Equal(2, found.Count);
                ClientInfo th2 = found.Single(c => c.TransferType == ClientInfo.CommandChannelType.AEP);
                Assert.StartsWith("TH2 Series", th2.Description);
                // The MAC string is built from the stub's port, high byte then low byte. For port
                // 40000 (0x9C40) it reads "02 00 00 00 9C 40 ".
                Assert.Equal(string.Format("02 00 00 00 {0:X2} {1:X2} ", aep.Stub.Port >> 8, aep.Stub.Port & 0xFF), th2.MACString);
                Assert.Equal("127.0.0.1", th2.IPAddress.ToString());
                Assert.Equal("255.0.0.0", th2.SubnetMask.ToString());
                Assert.Equal("127.0.0.1", th2.Gateway.ToString());
                Assert.StartsWith("CL4NX", found.Single(c => c.TransferType == ClientInfo.CommandChannelType.DC2).Description);
            }

            // A reply that comes after the scan has ended is not taken: its listener is closed.
            byte[] late = new byte[59];
            late[1] = 0x0A;
            Encoding.ASCII.GetBytes("TH2 Series").CopyTo(late, 23);
            using (System.Net.Sockets.UdpClient printer = new System.Net.Sockets.UdpClient())
            {
                // The datagram goes to UDP port 19541 on loopback after the scan's using block has
                // ended.
                printer.Send(late, late.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 19541));
            }
            // The half-second pause gives a late reply time to arrive before the count is checked
            // again.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(2, found.Count);
        }

        [Fact]
        public void BeginScanReportsCompletion()
        {
            var completed = new System.Threading.ManualResetEvent(false);
            ClientScanner scanner = new ClientScanner();
            // BeginScan returns before the scan ends, so completion is observed through the event.
            scanner.ScanCompleted += () => completed.Set();

            // On the loopback interface the scan has no address to probe from, so nothing is sent.
            System.Net.NetworkInformation.NetworkInterface nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            scanner.BeginScan(nic, 300, ci => { });

            Assert.True(completed.WaitOne(5000));
            // The interface list offered for scanning holds no loopback adapter.
            Assert.All(ClientScanner.GetNetworkInterfaces(), n => Assert.NotEqual(System.Net.NetworkInformation.NetworkInterfaceType.Loopback, n.NIC.NetworkInterfaceType));
        }
    }
}
