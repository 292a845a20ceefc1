/*
 * Exposes USB printers reached through the CSSUSBPRINT library as a Port. SATOUSBPrinters
 * enumerates the attached printers with SUSBPrint.Enumerate, keeps those whose PID is a USB_PID
 * member and builds one port per device path. Its overload filters that list further by the
 * caller's PIDs. The constructor enumerates again to find its path and keeps the library's printer
 * record, which backs PID, SerialNo and Installed. Open creates a SUSBPrint object, Write copies
 * bytes to unmanaged memory for it, and Close releases it. IsOpen only reports whether that object
 * exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Ralnevan.Log;

using CSSUSBPRINT;

namespace Ralnevan.Comm.Ports
{
    public class TELRIVIAPrinterPort : Port
    {
        /// <summary>
        /// Members are compared with the integer PID the library reports. The PID property returns
        /// UNKNOWN when the constructor found no printer for its path.
        /// </summary>
        public enum USB_PID
        {
            UNKNOWN = -1,

            CL4NX_203dpi = 290,
            CL4NX_305dpi = 291,
            CL4NX_609dpi = 292,

            PW_203dpi = 305,

            CL6NX_203dpi = 308,
            CL6NX_305dpi = 309,

            CL4NX_J_203dpi = 311,
            CL4NX_J_305dpi = 312,
            CL4NX_J_609dpi = 313,

            CL6NX_J_203dpi = 314,
            CL6NX_J_305dpi = 315,

            FX3_J_LX_DT203_Ln = 321,
            FX3_J_LX_DT305_Ln = 322,

            FX3_LX_DT203_Ln = 323,
            FX3_LX_DT305_Ln = 324,

            PWNX_203dpi = 325,

            CT4LX_J_203dpi = 329,
            CT4LX_J_305dpi = 330,

            CT4LX_203dpi = 331,
            CT4LX_305dpi = 332,

            HC4LX_J_203dpi = 333,
            HC4LX_J_305dpi = 334,

            HC4LX_203dpi = 335,
            HC4LX_305dpi = 336,
                                                                        
            CL4NXPlus_203dpi                = 344,
            CL4NXPlus_305dpi                = 345,
            CL4NXPlus_609dpi                = 346,

            CL6NXPlus_203dpi                = 347,
            CL6NXPlus_305dpi                = 348,

            CL4NXPlus_J_203dpi              = 349,
            CL4NXPlus_J_305dpi              = 350,
            CL4NXPlus_J_609dpi              = 351,

            CL6NXPlus_J_203dpi              = 352,
            CL6NXPlus_J_305dpi              = 353,
        }

        /// <summary>
        /// Null while closed. Open sets it, and Close or a failed Open clears it, so it also serves
        /// as the open flag.
        /// </summary>
        private CSSUSBPRINT.SUSBPrint _usbPort = null;
        /// <summary>
        /// The library's record for this port's path, or null when the constructor found no printer
        /// with that path.
        /// </summary>
        private TelriviaPrinter _telriviaPrinter = null;

        public string Path { get; protected set; }
        public USB_PID PID
        {
            // The raw integer is cast without a check, so a value that no member defines comes
            // back as an unnamed USB_PID value.
            get { return _telriviaPrinter == null ? USB_PID.UNKNOWN : (USB_PID)_telriviaPrinter.PID; }
        }
        public string SerialNo
        {
            get { return _telriviaPrinter == null ? null : _telriviaPrinter.Serial; }
        }
        public bool Installed
        {
            get { return _telriviaPrinter == null ? false : _telriviaPrinter.Installed; }
        }

        /// <summary>
        /// Lists every attached USB printer the TELRIVIA library reports and keeps only those whose PID
        /// is a member of USB_PID; unlisted models are dropped silently.
        /// </summary>
        public static List<TELRIVIAPrinterPort> SATOUSBPrinters()
        {
            // Each call enumerates again through the library.
            List<TelriviaPrinter> allPrinters = SUSBPrint.Enumerate();

            List<TELRIVIAPrinterPort> telriviaPrinters = new List<TELRIVIAPrinterPort>();
            foreach (TelriviaPrinter printer in allPrinters)
            {
                if (ValidatePID(printer.PID) == false)
                    continue;

                // The constructor enumerates again, so with 3 kept printers Enumerate is called 4
                // times in all.
                telriviaPrinters.Add(new TELRIVIAPrinterPort(printer.Name, printer.Path));
            }
            return telriviaPrinters;
        }

        /// <summary>
        /// Narrows SATOUSBPrinters to the given PIDs, so an empty list returns no ports. A port
        /// whose record was not found by its constructor has PID UNKNOWN and is kept only if
        /// UNKNOWN is listed.
        /// </summary>
        public static List<TELRIVIAPrinterPort> SATOUSBPrinters(List<USB_PID> includedPids)
        {
            List<TELRIVIAPrinterPort> allTelriviaPrinters = SATOUSBPrinters();
            // The capacity is the unfiltered count, which is the most this list can hold.
            List<TELRIVIAPrinterPort> filteredPrinters = new List<TELRIVIAPrinterPort>(allTelriviaPrinters.Count);

            foreach (TELRIVIAPrinterPort printer in allTelriviaPrinters)
            {
                if (includedPids.Contains(printer.PID))
                    filteredPrinters.Add(printer);
            }

            return filteredPrinters;
        }

        private static bool ValidatePID(int pid)
        {
            try
            {
                // The result equals Enum.IsDefined, because parsing the decimal string of a
                // defined value always gives a non-null member. For example, 291 gives true and
                // 293 gives false.
                if (Enum.IsDefined(typeof(USB_PID), pid))
                {
                    object pidValue = Enum.Parse(typeof(USB_PID), pid.ToString());

                    if (pidValue != null)
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Looks the path up, ignoring case, among the printers the library reports now, and takes
        /// the name and path as the library gives them. With no match, the given name and path are
        /// kept and the record stays null.
        /// </summary>
        public TELRIVIAPrinterPort(string name, string path)
        {
            Path = path;

            List<TelriviaPrinter> printers = SUSBPrint.Enumerate();
            foreach (TelriviaPrinter printer in printers)
            {
                if (printer.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase))
                {
                    Name = printer.Name;
                    Path = printer.Path;
                    _telriviaPrinter = printer;
                    break;
                }
            }

            if (_telriviaPrinter == null)
            {
                Name = name;
            }
        }

        public override bool IsOpen
        {
            // Does not query the device. It is true from a successful Open until Close.
            get { return _usbPort != null; }
        }

        public override void Close()
        {
            if (_usbPort != null)
            {
                // After Close, the next Open creates a new SUSBPrint object.
                _usbPort.Close();
                _usbPort = null;
            }
        }

        /// <summary>
        /// Open can be called again on an already open port; the existing SUSBPrint object is
        /// reused and its Open is called with the path again. If the open fails, _usbPort is
        /// cleared, so IsOpen reports false.
        /// </summary>
        public override void Open()
        {
            if (_usbPort == null)
                _usbPort = new CSSUSBPRINT.SUSBPrint();

            if (_usbPort != null)
            {
                bool success = _usbPort.Open(Path);
                if (success == false)
                {
                    _usbPort = null;
                    // Thrown with no message or inner exception, because the library's Open
                    // reports only a bool.
                    throw new PortUnavailableException();
                }
            }
        }

        /// <summary>
        /// An empty array writes nothing. Every error is logged and rethrown, so the caller can
        /// tell that the write failed.
        /// </summary>
        public override void Write(byte[] data)
        {
            // This check is outside the try, so this exception is thrown without being logged
            // here.
            if (IsOpen == false)
                throw new CommunicationException(String.Format("Port {0} is not open.", Name));

            try
            {
                if (data.Length > 0)
                {
                    // data[0] can be read because of the length check. Marshal.SizeOf of a byte is
                    // 1, so for 10 bytes cb is 10.
                    int sizeOfUbyte = System.Runtime.InteropServices.Marshal.SizeOf(data[0]);
                    int cb = sizeOfUbyte * data.Length;
                    IntPtr pnt = System.Runtime.InteropServices.Marshal.AllocHGlobal(cb);

                    try
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data, 0, pnt, data.Length);
                        // The library takes a pointer and a byte count, so the managed array is
                        // first copied to unmanaged memory.
                        _usbPort.Write(pnt, data.Length);
                    }
                    finally
                    {
                        // The block is freed whether or not the write succeeds.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pnt);
                    }
                }
            }
            catch (Win32Exception ex)
            {
                // Win32 errors are logged with their native error code. Any other exception goes
                // to the next handler.
                Ralnevan.Log.Logger.WriteLineInfo(String.Format("TELRIVIAPrinterPort.Write: An error occurred while writing to port '{0}' ({1}). Err = {2}", Name, Path, ex.NativeErrorCode));
                Ralnevan.Log.Logger.WriteLineInfo(ex.Message);
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);

                throw ex;
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLineInfo(String.Format("TELRIVIAPrinterPort.Write: An error occurred while writing to port '{0}' ({1}).", Name, Path));
                Ralnevan.Log.Logger.WriteLineInfo(ex.Message);
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);

                throw;
            }
        }
    }
}
