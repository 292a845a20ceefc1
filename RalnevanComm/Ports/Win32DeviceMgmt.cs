/*
 * Declares the Windows SetupAPI functions for listing devices and reading their names, plus two
 * wrappers that return strings. SetupDiGetClassDevsEx gives a handle to a device information set.
 * SetupDiEnumDeviceInfo walks that set by index until it fails with ERROR_NO_MORE_FILES. Each
 * device's properties and ids are read from the set. SetupDiDestroyDeviceInfoList must then free
 * the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralnevan.Comm.Ports
{
    /// <summary>
    /// The SetupAPI calls that SerialPort uses to find the serial printers. setupapi.dll exists only
    /// on Windows; elsewhere the first call throws DllNotFoundException.
    /// </summary>
    internal static class Win32DeviceMgmt
    {
        /// <summary>
        /// DIGCF_PRESENT keeps only devices now attached; DIGCF_ALLCLASSES takes every setup class,
        /// so ClassGuid can be IntPtr.Zero.
        /// </summary>
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_ALLCLASSES = 0x00000004;
        /// <summary>
        /// GetLastError gives this value when SetupDiEnumDeviceInfo's index is past the last
        /// device, which ends the walk.
        /// </summary>
        internal const int ERROR_NO_MORE_FILES = 259;
        /// <summary>
        /// Property code for the device's friendly name, read with
        /// SetupDiGetDeviceRegistryProperty.
        /// </summary>
        internal const int SPDRP_FRIENDLYNAME = 0x0000000C;

        /// <summary>
        /// Must match the native SP_DEVINFO_DATA, whose size differs between 32-bit and 64-bit
        /// because of Reserved. cbSize must be set to Marshal.SizeOf of this struct before the
        /// first call, or the call fails.
        /// </summary>
        [StructLayout( LayoutKind.Sequential )]
        internal struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure. Any other handle must be freed with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport( "setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsExW", SetLastError = true )]
        internal static extern IntPtr SetupDiGetClassDevsEx( IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, int Flags, IntPtr DeviceInfoSet, string MachineName, IntPtr Reserved );

        /// <summary>
        /// Nonzero while MemberIndex names a device in the set, zero past the end or on error.
        /// </summary>
        [DllImport( "setupapi.dll", SetLastError = true )]
        internal static extern int SetupDiEnumDeviceInfo( IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData );

        /// <summary>
        /// For a string property, the buffer receives UTF-16 text with a terminating null. A buffer
        /// that is too small makes the call fail and sets RequiredSize to the size needed.
        /// </summary>
        [DllImport( "setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true )]
        internal static extern bool SetupDiGetDeviceRegistryProperty( IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize );

        [DllImport( "setupapi.dll", SetLastError = true )]
        internal static extern bool SetupDiDestroyDeviceInfoList( IntPtr DeviceInfoSet );

        [DllImport( "setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiClassNameFromGuidW", SetLastError = true )]
        private static extern bool SetupDiClassNameFromGuid( ref Guid ClassGuid, StringBuilder ClassName, int ClassNameSize, out int RequiredSize );

        [DllImport( "setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInstanceIdW", SetLastError = true )]
        private static extern bool SetupDiGetDeviceInstanceId( IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize );

        /// <summary>
        /// The last Win32 error of the calls above.
        /// </summary>
        internal static int GetLastError()
        {
            // Works because the imports set SetLastError, so the marshaller saves the code. It
            // must be read right after the failing call, before another P/Invoke overwrites it.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns whatever the call left in a 256-character buffer; the call's result and
        /// requiredSize are not looked at.
        /// </summary>
        internal static string GetClassNameFromGuid( Guid classGuid )
        {
            StringBuilder className = new StringBuilder( 256 );
            int requiredSize;
            SetupDiClassNameFromGuid( ref classGuid, className, className.Capacity, out requiredSize );
            return className.ToString();
        }

        /// <summary>
        /// Same pattern with a 1024-character buffer; the struct is passed by value, then by ref to
        /// the native call.
        /// </summary>
        internal static string GetDeviceInstanceId( IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfoData )
        {
            StringBuilder id = new StringBuilder( 1024 );
            int requiredSize;
            SetupDiGetDeviceInstanceId( deviceInfoSet, ref deviceInfoData, id, id.Capacity, out requiredSize );
            return id.ToString();
        }
    }
}
