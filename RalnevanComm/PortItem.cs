/*
 * Pairs a Port with the command channel type used on it, a description and display texts, and
 * converts the pair to and from a pipe-separated string. The string constructor parses what
 * Serialize writes, builds the port through Port.CreatePort and applies the port number last.
 * Printer, serial and TCP ports each get their own description, number and display rules, and a
 * PortNumber of -1 marks a fake item.
 */
#region Using directives

using System;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Ports.Network;

#endregion Using directives

namespace Ralnevan.Comm
{
    public class PortItem : IEquatable<PortItem>
    {
        #region member variables

        public ClientInfo.CommandChannelType TransferType;
        /// <summary>
        /// Set only by assigning -1 to PortNumber and cleared by any other value; while set,
        /// PortNumber reads -1.
        /// </summary>
        private bool _fakePort;
        private string _portDisplayName = String.Empty;
        private string _description = String.Empty;
        public Port Port { get; protected set; }

        #endregion member variables

        public PortItem()
        {
            TransferType = ClientInfo.CommandChannelType.AEP;
        } // PortItem

        /// <summary>
        /// Reads "name|type|description|port". The type is parsed ignoring case, and Enum.Parse
        /// throws on an unknown name. Description and number are read only when all four fields
        /// exist, so "A|DC2|Lab" sets DC2 but keeps the description argument and no number.
        /// </summary>
        public PortItem(string value, string description = "")
            : this()
        {
            value = value.Trim();
            String[] items = value.Split(new[] { "|" }, StringSplitOptions.None);
            if (items.Length > 1)
                TransferType = (ClientInfo.CommandChannelType)Enum.Parse(typeof(ClientInfo.CommandChannelType), items[1], true);
            int port = 0;
            if (items.Length > 3) Int32.TryParse(items[3], out port);

            Description = description.TrimEnd(new char[] { '\0' });
            if (items.Length > 3) Description = items[2];

            // Runs after Description is set so that CreatePort receives it; PortNumber is applied
            // last because its setter writes only into an existing TcpPort.
            if (items.Length > 0)
            {
                Port = Port.CreatePort(items[0], Description) as Port;
                // A printer port takes its name as description and always uses DC2, ignoring the
                // parsed type and number.
                if (Port is TELRIVIAPrinterPort)
                {
                    Description = Port.Name;
                    TransferType = ClientInfo.CommandChannelType.DC2;
                }
                else if (port != 0)
                    PortNumber = port;
            }
        } // PortItem

        public PortItem(Port port)
            : this()
        {
            Port = port;
            if (port is TELRIVIAPrinterPort)
                TransferType = ClientInfo.CommandChannelType.DC2;
        } // PortItem

        #region properties

        /// <summary>
        /// Printer ports show their name, the serial number in parentheses while not installed, and
        /// "[USB]"; serial ports show "Description: Name [USB]". Other ports show just the port
        /// name unless a display name is stored; then it is prefixed by the stored description, or
        /// by the display name when the description is empty: stored name "Office", empty
        /// description and port name "X" give "Office: X".
        /// </summary>
        public string PortDisplayName
        {
            get
            {
                if (Port == null) return _portDisplayName;
                if (Port is TELRIVIAPrinterPort)
                {
                    TELRIVIAPrinterPort pport = (TELRIVIAPrinterPort)Port;
                    string name = pport.Name;
                    if (!pport.Installed && !String.IsNullOrEmpty(pport.SerialNo))
                        name = name + string.Format(" ({0})", pport.SerialNo);
                    return string.Format("{0} [USB]", name);
                }
                if (Port is SerialPort)
                    return string.Format("{0}: {1} [USB]", Description, Port.Name);
                if (String.IsNullOrEmpty(_portDisplayName))
                    return Port.Name;
                if (String.IsNullOrEmpty(_description))
                    return string.Format("{0}: {1}", _portDisplayName, Port.Name);
                return string.Format("{0}: {1}", _description, Port.Name);
            }
            set
            {
                _portDisplayName = value;
            }
        } // PortDisplayName

        /// <summary>
        /// Printer ports report their name and serial ports "TH2"; the stored value is returned
        /// only for other ports.
        /// </summary>
        public string Description
        {
            get
            {
                if (Port is TELRIVIAPrinterPort)
                    return ((TELRIVIAPrinterPort)Port).Name;
                if (Port is SerialPort)
                    return "TH2";
                return _description;
            }
            protected set
            {
                _description = value;
            }
        } // Description

        public string PortDisplayAddText { get; set; }

        /// <summary>
        /// Reads -1 for a fake item, the TCP number for a TcpPort, and TcpPort.DefaultPort
        /// otherwise, also when there is no port. Assigning to a non-TCP port stores nothing but
        /// clears the fake flag.
        /// </summary>
        public int PortNumber
        {
            get
            {
                if (_fakePort) return -1;
                if (Port is TcpPort)
                    return ((TcpPort)Port).PortNumber;
                return TcpPort.DefaultPort;
            }
            set
            {
                if (-1 == value)
                {
                    _fakePort = true;
                    return;
                }
                if (Port is TcpPort)
                    ((TcpPort)Port).PortNumber = value;
                _fakePort = false;
            }
        } // PortNumber

        #endregion properties
        #region operators

        public bool IsNetworkPort()
        {
            return Port is TcpPort;
        }

        #endregion operators
        #region operators

        /// <summary>
        /// Writes the printer's Path in place of its name. The number is appended only when
        /// positive, so a fake item yields three fields, and the string constructor then uses its
        /// description argument instead of the third field.
        /// </summary>
        public string Serialize()
        {
            if (Port == null) return String.Empty;
            string s;
            if (Port is TELRIVIAPrinterPort)
                s = ((TELRIVIAPrinterPort)Port).Path;
            else
                s = Port.Name;
            s = s + "|" + TransferType.ToString();
            s = s + "|" + Description;
            if (PortNumber > 0)
                s = s + "|" + PortNumber.ToString();
            return s;
        } // Serialize

        /// <summary>
        /// A number shows in brackets only when it differs from TcpPort.DefaultPort, and a
        /// non-empty Description goes in front with a colon: Description "Lab", display name "X"
        /// and number 5000 give "Lab:X [5000]" plus the extra text.
        /// </summary>
        public override string ToString()
        {
            if (Port is TELRIVIAPrinterPort || Port is SerialPort)
                return string.Format("{0} {1}", PortDisplayName, PortDisplayAddText);
            if (_fakePort) return string.Format("{0}", PortDisplayName);
            if (PortNumber != TcpPort.DefaultPort)
            {
                if (Description.Length == 0) return
                    string.Format("{0} [{1}]{2}", PortDisplayName, PortNumber, PortDisplayAddText);
                return string.Format("{0}:{1} [{2}]{3}", Description, PortDisplayName, PortNumber, PortDisplayAddText);
            }
            if (Description.Length == 0) return string.Format("{0}{1}", PortDisplayName, PortDisplayAddText);
            return string.Format("{0}:{1}{2}", Description, PortDisplayName, PortDisplayAddText);
        } // ToString

        /// <summary>
        /// Display names equal to "psim" in any case compare by name alone; other items compare
        /// through Port.Equals. The object overload filters null before calling this.
        /// </summary>
        public bool Equals(PortItem other)
        {
            if (PortDisplayName.ToLower().Equals("psim"))
                return PortDisplayName.Equals(other.PortDisplayName, StringComparison.InvariantCultureIgnoreCase);
            // An item without a port equals only itself.
            if (Port == null) return ReferenceEquals(this, other);
            return Port.Equals(other.Port);
        }

        public override bool Equals(Object obj)
        {
            PortItem other = obj as PortItem;
            return other != null && Equals(other);
        } // Equals

        #endregion operators
    } // PortItem
} // namespace Ralnevan.Comm
