// Stand-in for the printer maker's USB print library (CSSUSBPRINT), which these machines cannot
// have. The attached printers are the lines of the text file named by the environment variable
// CSSUSBPRINT_DEVICES, one a line: path|name|pid|serial|installed. Bytes written to a printer are
// appended to <serial>.bin beside that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CSSUSBPRINT
{
    /// <summary>
    /// A USB printer as the library reports it.
    /// </summary>
    public class TelriviaPrinter
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public int PID { get; set; }
        public string Serial { get; set; }
        public bool Installed { get; set; }
    }

    /// <summary>
    /// Lists the attached printers and writes to one of them.
    /// </summary>
    public class SUSBPrint
    {
        private TelriviaPrinter _printer;

        private static string DevicesFile
        {
            get { return Environment.GetEnvironmentVariable("CSSUSBPRINT_DEVICES"); }
        }

        public static List<TelriviaPrinter> Enumerate()
        {
            List<TelriviaPrinter> printers = new List<TelriviaPrinter>();
            if (string.IsNullOrEmpty(DevicesFile) || !File.Exists(DevicesFile))
                return printers;

            foreach (string line in File.ReadAllLines(DevicesFile))
            {
                string[] items = line.Split('|');
                if (items.Length < 5)
                    continue;

                printers.Add(new TelriviaPrinter
                {
                    Path = items[0],
                    Name = items[1],
                    PID = int.Parse(items[2]),
                    Serial = items[3],
                    Installed = bool.Parse(items[4])
                });
            }
            return printers;
        }

        public bool Open(string path)
        {
            _printer = Enumerate().Find(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            return _printer != null;
        }

        public void Close()
        {
            _printer = null;
        }

        public void Write(IntPtr data, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);

            string output = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(DevicesFile)), _printer.Serial + ".bin");
            using (FileStream stream = new FileStream(output, FileMode.Append))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
