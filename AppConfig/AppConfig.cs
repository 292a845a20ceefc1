using System;
using System.Threading;
using System.Xml;
using System.IO;

namespace AppConfig {
    /// <summary>
    /// 应用程序配置类(XML格式)
    /// </summary>
    public class AppConfig {

        #region 本类的内部变量

        /// <summary>
        /// 只使用本类的实例
        /// </summary>
        private static AppConfig _classInstance;

        /// <summary>
        /// 传输协议:蓝牙传输或Lan传输
        /// </summary>
        public int TransferType { get; set; }

        /// <summary>
        /// 打印机端口
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public int PortNumber { get; set; }

        /// <summary>
        /// 当前语言类型
        /// </summary>
        public string Language { get; set; }

        #endregion 本类的内部变量

        /// <summary>
        /// 构造函数，初始化一个类的新实例
        /// </summary>
        private AppConfig() {
            // The constructor registers itself as the shared instance, so any instance created is
            // the one GetInstance returns.
            _classInstance = this;
            this.TransferType = -1;
            this.Port = string.Empty;
            this.PortNumber = 9100;
            this.Language = string.Empty;
        }

        /// <summary>
        /// 检索应程序配置信息
        /// </summary>
        /// <returns>返回应用程序配置对象实例</returns>
        public static AppConfig GetInstance() {
            // The instance is created lazily on first call; with no lock, two threads calling
            // first at once can each construct one.
            if (_classInstance == null)
                _classInstance = new AppConfig();

            return _classInstance;
        }

        /// <summary>
        /// 保存应用程序配置文件
        /// </summary>
        /// <param name="path">应用程序配置文件绝对物理路径</param>
        public void Save(string path) {
            try {
                // 初始化一个xml实例
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xmlDec);

                XmlElement xmlRoot = xmlDoc.CreateElement("Configuration");

                XmlElement xmlTransferType = xmlDoc.CreateElement("TransferType");
                xmlTransferType.InnerText = this.TransferType.ToString();
                xmlRoot.AppendChild(xmlTransferType);

                XmlElement xmlPort = xmlDoc.CreateElement("Port");
                xmlPort.InnerText = this.Port;
                xmlRoot.AppendChild(xmlPort);

                XmlElement xmlPortNumber = xmlDoc.CreateElement("PortNumber");
                xmlPortNumber.InnerText = this.PortNumber.ToString();
                xmlRoot.AppendChild(xmlPortNumber);

                XmlElement xmlLanguage = xmlDoc.CreateElement("Language");
                xmlLanguage.InnerText = this.Language;
                xmlRoot.AppendChild(xmlLanguage);

                xmlDoc.AppendChild(xmlRoot);

                //if file exist, delete it
                if (File.Exists(path))
                    File.Delete(path);

                //if directory not exist, create it
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                //os system to finish file operation, it may keep delay several ms comparing to vm
                Thread.Sleep(25);

                // The old file is deleted before writing, so a failure after the delete leaves no
                // file, and Read then keeps the defaults.
                xmlDoc.Save(path);
            } catch (Exception) {
                // Save failures reach the caller, who can tell that the settings were not written.
                throw;
            }
        }

        /// <summary>
        /// Read app's config information
        /// </summary>
        /// <param name="path">Config file path</param>
        public void Read(string path) {
            try {
                // Initialize an instance of XML
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities named in the
                // file.
                xmlDoc.XmlResolver = null;
                // Read starts from the current values and only overwrites a field whose element is
                // present, so a missing element keeps the in-memory value, e.g. the default port
                // 9100. The file is opened by path, not loaded as a URI, so a backslash in a
                // folder name (as under Mono) stays part of the name.
                using (FileStream stream = File.OpenRead(path))
                    xmlDoc.Load(stream);
                XmlNode xmlRoot = xmlDoc.DocumentElement;

                // A root element with any other name is ignored and all current values are kept.
                if (xmlRoot != null && xmlRoot.Name.Equals("Configuration")) {
                    XmlElement xmlTransferType = xmlRoot["TransferType"];
                    int nTransferType;

                    if (xmlTransferType != null) {
                        if (!int.TryParse(xmlTransferType.InnerText, out nTransferType)) {
                            // An unparsable value becomes -1, the same value the constructor uses
                            // when no transfer type has been chosen.
                            nTransferType = -1;
                        }
                        this.TransferType = nTransferType;
                    }

                    XmlElement xmlPort = xmlRoot["Port"];
                    if (xmlPort != null) {
                        this.Port = xmlPort.InnerText;
                    }

                    XmlElement xmlPortNumber = xmlRoot["PortNumber"];
                    int nPortNumber;
                    if (xmlPortNumber != null) {
                        if (!int.TryParse(xmlPortNumber.InnerText, out nPortNumber)) {
                            nPortNumber = 9100;
                        }

                        // Values outside 1 to 65535 are replaced, e.g. 0 or 70000 become 9100, so
                        // PortNumber always stays a usable TCP port after Read.
                        if (nPortNumber <= 0
                            || nPortNumber > 65535) {
                            nPortNumber = 9100;
                        }

                        this.PortNumber = nPortNumber;
                    }

                    XmlElement xmlLanguage = xmlRoot["Language"];
                    if (xmlLanguage != null) {
                        this.Language = xmlLanguage.InnerText;
                    }
                }
            } catch (Exception ex) {
                // Any load or parse failure removes the file so the next start falls back to
                // defaults, then the original exception is rethrown to the caller.
                try {
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                } catch (Exception ee) {
                    throw ee;
                }

                throw ex;
            }
        }
    }
}
