/*
 * Wraps System.IO.Ports.SerialPort as a Port and finds the COM port names to offer through the
 * SetupAPI device list. GetPortNames and GetPorts both call GetAllDeviceClasses for present
 * devices matching the two listed USB instance ID prefixes only. They log failures instead of
 * throwing. Each instance owns one framework port, created in its constructor. Open, Close and
 * Write forward to that port, log any failure and rethrow it or wrap it. Incoming bytes arrive on
 * the framework's event thread and go to OnDataReceived as one array per event.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Ralnevan.Log;

namespace Ralnevan.Comm.Ports
{
    public class SerialPort : Port
    {
        /// <summary>
        /// Assigned only in the constructor, so IsOpen and the other members dereference it without
        /// a null check.
        /// </summary>
        private System.IO.Ports.SerialPort _portObject = null;

        public override bool IsOpen
        {
            get { return _portObject.IsOpen; }
        }

        public static string[] GetPortNames()
        {
            string[] portNames = new string[0];

            try
            {
                // Each name is lower-cased, such as "com3", and is taken from the friendly name of
                // a matching device.
                portNames = GetAllDeviceClasses(true, true).ToArray();
            }
            catch (Exception ex)
            {
                portNames = new string[0];
                Ralnevan.Log.Logger.WriteLine("Failed to get available ports.");
                Ralnevan.Log.Logger.WriteLine(ex.Message);
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
            }

            return portNames;
        }

        public static List<SerialPort> GetPorts()
        {
            List<SerialPort> ports = new List<SerialPort>();
            try
            {
                // An exception from enumeration or from a constructor is logged, and the ports
                // built before it are still returned.
                List<string> portNames = GetAllDeviceClasses(true, true);
                foreach (string port in portNames)
                {
                    ports.Add(new SerialPort(port));
                }
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLine("Failed to get available ports.");
                Ralnevan.Log.Logger.WriteLine(ex.Message);
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
            }

            return ports;
        }

        public SerialPort()
        : this(string.Empty)
        {
        }

        public SerialPort(string portName)
            :base(portName)
        {
            // The framework port starts closed, so Open must be called before Write.
            _portObject = new System.IO.Ports.SerialPort(portName);
            // A threshold of 1 raises DataReceived as soon as any byte is buffered, so one event
            // can carry only part of a message.
            _portObject.ReceivedBytesThreshold = 1;
            // The framework raises this event on a secondary thread, not on the caller's thread.
            _portObject.DataReceived += new SerialDataReceivedEventHandler(portObject_DataReceived);
        }

        public override void Close()
        {
            try
            {
                // Closing a port that is already closed does nothing and raises no error.
                if (_portObject.IsOpen)
                {
                    _portObject.Close();
                }
            }
            catch(Exception ex)
            {
                Logger.WriteLine(String.Format("Failed to close port '{0}'. {1}", _portObject == null ? "-" : _portObject.PortName, ex.Message));
                Logger.WriteLineInfo(ex.StackTrace);

                // A close failure reaches the caller as PortUnavailableException, with the
                // original exception as its inner exception.
                throw new PortUnavailableException(ex.Message, ex);
            }
        }

        public override void Open()
        {
            try
            {
                // Opening twice does nothing. A port already held elsewhere fails inside the
                // framework's Open, and the caller sees PortUnavailableException.
                if (!_portObject.IsOpen)
                {
                    _portObject.Open();
                }
            }
            catch(Exception ex)
            {
                Logger.WriteLine(String.Format("Failed to open port '{0}'. {1}", _portObject == null ? "-" : _portObject.PortName, ex.Message));
                Logger.WriteLineInfo(ex.StackTrace);
                throw new PortUnavailableException(ex.Message, ex);

            }
        }

        public override void Write(byte[] data)
        {
            try
            {
                // Writes the whole array. On a closed port the framework throws
                // InvalidOperationException, which is logged and rethrown.
                _portObject.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(String.Format("Failed to write to port '{0}'. {1}", _portObject == null ? "-" : _portObject.PortName, ex.Message));
                Logger.WriteLineInfo(ex.StackTrace);

                throw ex;
            }
        }

        private void portObject_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {            
            // Only Chars events carry data, so Eof events are ignored.
            if (e.EventType == SerialData.Chars)
            {
                // BytesToRead is read once, so bytes that arrive during this read wait for the
                // next event.
                byte[] bytes = new byte[_portObject.BytesToRead];
                _portObject.Read(bytes, 0, bytes.Length);
                this.OnDataReceived(bytes);
            }
        }

        /// <summary>
        /// Walks the SetupAPI list of all device classes, keeps devices in the Ports class and
        /// takes the COM name from each friendly name. presentOnly adds DIGCF_PRESENT. aepOnly
        /// keeps only devices whose instance ID starts with one of the two listed USB prefixes.
        /// </summary>
        private static List<string> GetAllDeviceClasses(bool presentOnly, bool aepOnly)
        {
            List<string> ports = new List<string>();

            //Yttre loop. Hämta devices med Guid.Empty
            int flags;
            if (presentOnly)
            {
                flags = Win32DeviceMgmt.DIGCF_ALLCLASSES | Win32DeviceMgmt.DIGCF_PRESENT;
            }
            else
            {
                flags = Win32DeviceMgmt.DIGCF_ALLCLASSES;
            }

            // The enumerator and machine name are null, so the list covers every class on the
            // local machine.
            IntPtr hDevInfo = Win32DeviceMgmt.SetupDiGetClassDevsEx(IntPtr.Zero, null, IntPtr.Zero, flags, IntPtr.Zero, null, IntPtr.Zero);
            // A failed query returns INVALID_HANDLE_VALUE (-1).
            if (hDevInfo == IntPtr.Zero || hDevInfo == new IntPtr(-1))
                return ports;

            int MemberIndex = 0;
            int success = 0;

            while (true)
            {
                Win32DeviceMgmt.SP_DEVINFO_DATA devInfo = new Win32DeviceMgmt.SP_DEVINFO_DATA();
                // cbSize must match the native struct, which is 4+16+4 bytes plus one pointer:
                // 4+16+4+8 = 32 with 8-byte pointers, and 4+16+4+4 = 28 with 4-byte pointers.
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    devInfo.cbSize = 32;
                else // for 32 bit systems

                    devInfo.cbSize = 28;

                devInfo.ClassGuid = Guid.Empty;
                devInfo.DevInst = 0;
                devInfo.Reserved = UIntPtr.Zero;

                success = Win32DeviceMgmt.SetupDiEnumDeviceInfo(hDevInfo, MemberIndex, ref devInfo);
                // A zero return ends the walk only for ERROR_NO_MORE_FILES. Any other error skips
                // that index and tries the next one.
                if (success == 0)
                {
                    int err = Win32DeviceMgmt.GetLastError();
                    if (err == Win32DeviceMgmt.ERROR_NO_MORE_FILES)
                    {
                        break; //ERROR_NO_MORE_FILES
                    }
                    else
                    {
                        MemberIndex++;
                        continue;
                    }
                }

                string classname = Win32DeviceMgmt.GetClassNameFromGuid(devInfo.ClassGuid);

                string devID = Win32DeviceMgmt.GetDeviceInstanceId(hDevInfo, devInfo);

                // The comparison is lower-cased, so a class named "Ports" matches.
                if (classname.ToLower() == "ports")
                {
                    bool isAEP = false;
                    // Both sides are upper-cased, so the prefix test ignores case.
                    if (devID.ToUpper().StartsWith("USB\\VID_0828&PID_0094".ToUpper()) ||
                        devID.ToUpper().StartsWith("USB\\VID_0828&PID_0116".ToUpper()))
                    {
                        isAEP = true;
                    }
                    if (aepOnly && !(isAEP))
                    {
                        MemberIndex++;
                        continue;
                    }

                    //Further resolve ports
                    uint ulPropertyRegDataType;
                    // 1024 bytes hold up to 511 UTF-16 characters plus the terminator.
                    byte[] propertyRegDataBuffer = new byte[1024];
                    uint propertyRegDataBufferSize;
                    // Captures the COM name inside parentheses. For example, "USB Serial Device
                    // (COM7)" gives "COM7", which is stored as "com7".
                    Regex r = new Regex(".*\\((COM\\d+)\\).*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (Win32DeviceMgmt.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfo, Win32DeviceMgmt.SPDRP_FRIENDLYNAME,
                                        out ulPropertyRegDataType, propertyRegDataBuffer, (uint)propertyRegDataBuffer.Length, out propertyRegDataBufferSize))
                    {
                        // The friendly name is UTF-16, and the returned size counts its two-byte
                        // null terminator, which is cut off here.
                        string deviceDescription = System.Text.UnicodeEncoding.Unicode.GetString(propertyRegDataBuffer, 0, (int)propertyRegDataBufferSize - 2);

                        string com = "";
                        // A device whose friendly name has no COM name in parentheses adds
                        // nothing.
                        if (r.IsMatch(deviceDescription))
                        {
                            com = r.Match(deviceDescription).Groups[1].Value;
                            ports.Add(com.ToLower());
                        }
                    }
                }
                MemberIndex++;
            }

            // Frees the device information list that SetupDiGetClassDevsEx built.
            Win32DeviceMgmt.SetupDiDestroyDeviceInfoList(hDevInfo);
            return ports;
        }
    }
}
