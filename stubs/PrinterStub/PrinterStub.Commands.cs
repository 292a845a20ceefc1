// Stand-in for a network label printer, for development and tests. This is not the printer's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MoonSharp.Interpreter;

namespace PrinterStub
{
    public partial class PrinterStub
    {
        private const int MaxPayload = 997;
        private const string SaltChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        private class OpenFile
        {
            public FileStream Stream;
            public string LocalPath;
        }

        private readonly Dictionary<int, OpenFile> _handles = new Dictionary<int, OpenFile>();
        private readonly Random _random = new Random();
        private string _currentUser = "user";

        /// <summary>
        /// Builds the reply to one message. Called under _lock.
        /// </summary>
        private byte[] Answer(Connection connection, string command, byte[] data, bool crcOk)
        {
            if (!crcOk)
            {
                switch (command)
                {
                    case "FO":
                    case "FC":
                    case "DM": return Frame(command, "-1");
                    case "FW": return Frame(command, "-01");
                    case "US":
                        connection.PendingSalt = null;
                        return Frame(command, "DENIED");
                    default: return Frame(command, new byte[0]);
                }
            }

            string text = Encoding.UTF8.GetString(data);
            switch (command)
            {
                case "MV": return Frame(command, "1.2.3");
                case "FO": return Frame(command, OpenFileHandle(text));
                case "FW": return Frame(command, WriteFile(data));
                case "FC": return Frame(command, CloseFile(text));
                case "DM": return Frame(command, MakeDirectory(text));
                case "LE": return Frame(command, ExecuteLua(connection, text));
                case "UR": return Frame(command, ChangeUser(connection, text));
                case "US": return Frame(command, ReplyChallenge(connection, text));
                default: return Frame(command, new byte[0]);
            }
        }

        /// <summary>
        /// Maps a printer path such as /ffs/install.pkg to a path under the stub's folder.
        /// </summary>
        private string MapPath(string printerPath)
        {
            return Path.Combine(_folder, printerPath.Replace('\\', '/').TrimStart('/'));
        }

        private string OpenFileHandle(string text)
        {
            int handle = 10;
            while (_handles.ContainsKey(handle))
            {
                handle++;
            }
            string mode = text.Length > 2 ? text.Substring(0, 2) : string.Empty;
            if (handle > 99 || mode.Length != 2 || "rwa".IndexOf(mode[0]) < 0 || "_+".IndexOf(mode[1]) < 0)
            {
                return "-1";
            }

            // r_ r+ open, w_ w+ create or truncate, a_ a+ append.
            FileMode fileMode = mode[0] == 'r' ? FileMode.Open : mode[0] == 'w' ? FileMode.Create : FileMode.OpenOrCreate;
            FileAccess access = mode[1] == '+' ? FileAccess.ReadWrite : mode[0] == 'r' ? FileAccess.Read : FileAccess.Write;
            string path = MapPath(text.Substring(2));
            try
            {
                FileStream stream = new FileStream(path, fileMode, access, FileShare.ReadWrite | FileShare.Delete);
                if (mode[0] == 'a')
                {
                    stream.Seek(0, SeekOrigin.End);
                }
                _handles[handle] = new OpenFile { Stream = stream, LocalPath = Path.GetFullPath(path) };
                return handle.ToString();
            }
            catch (Exception)
            {
                return "-1";
            }
        }

        private string WriteFile(byte[] data)
        {
            OpenFile file;
            int handle;
            if (data.Length < 2 || !int.TryParse(Encoding.ASCII.GetString(data, 0, 2), out handle) || !_handles.TryGetValue(handle, out file))
            {
                return "-01";
            }
            try
            {
                file.Stream.Write(data, 2, data.Length - 2);
                file.Stream.Flush();
                return (data.Length - 2).ToString("D3");
            }
            catch (Exception)
            {
                return "-01";
            }
        }

        private string CloseFile(string text)
        {
            OpenFile file;
            int handle;
            if (!int.TryParse(text, out handle) || !_handles.TryGetValue(handle, out file))
            {
                return "-1";
            }
            _handles.Remove(handle);
            file.Stream.Dispose();

            // The printer's application takes /tmp/lock and /tmp/unlock away after a while.
            string tmp = Path.Combine(_folder, "tmp");
            if (file.LocalPath == Path.Combine(tmp, "lock") || file.LocalPath == Path.Combine(tmp, "unlock"))
            {
                string path = file.LocalPath;
                int delay = LockDelay;
                StartThread(() =>
                {
                    Thread.Sleep(Math.Max(0, delay));
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                });
            }
            return "00";
        }

        private string MakeDirectory(string text)
        {
            try
            {
                Directory.CreateDirectory(MapPath(text));
                return "00";
            }
            catch (Exception)
            {
                return "-1";
            }
        }

        /// <summary>
        /// Runs a Lua script and answers its print output in parts of at most 997 bytes; an empty
        /// script fetches the next part.
        /// </summary>
        private byte[] ExecuteLua(Connection connection, string source)
        {
            if (source.Length > 0)
            {
                connection.PendingOutput = Encoding.UTF8.GetBytes(RunScript(source));
                connection.PendingOffset = 0;
            }
            if (connection.PendingOutput == null)
            {
                return new byte[0];
            }

            int count = Math.Min(MaxPayload, connection.PendingOutput.Length - connection.PendingOffset);
            byte[] part = new byte[count];
            Buffer.BlockCopy(connection.PendingOutput, connection.PendingOffset, part, 0, count);
            connection.PendingOffset += count;
            if (connection.PendingOffset >= connection.PendingOutput.Length)
            {
                connection.PendingOutput = null;
            }
            return part;
        }

        private string RunScript(string source)
        {
            StringBuilder output = new StringBuilder();
            Script script = new Script();
            script.Options.DebugPrint = s => output.Append(s).Append('\n');

            Table fs = AddTable(script, "fs");
            fs["devInfo"] = Callback(a =>
            {
                Table info = new Table(script);
                info["free"] = (double)Free(a.AsType(0, "devInfo", DataType.String).String);
                return DynValue.NewTable(info);
            });
            fs["remove"] = Callback(a =>
            {
                File.Delete(MapPath(a.AsType(0, "remove", DataType.String).String));
                return DynValue.True;
            });

            Table system = AddTable(script, "system");
            system["upgrade"] = Callback(a =>
            {
                string path = MapPath(a.AsType(0, "upgrade", DataType.String).String);
                Directory.CreateDirectory(Path.Combine(_folder, "installed"));
                File.Copy(path, Path.Combine(_folder, "installed", Path.GetFileName(path)), true);
                Console.WriteLine("PrinterStub: installed {0}", Path.GetFileName(path));
                return DynValue.True;
            });
            system["sound"] = Callback(a => DynValue.Nil);
            system["reboot"] = Callback(a =>
            {
                Console.WriteLine("PrinterStub: reboot requested");
                return DynValue.Nil;
            });

            Table display = AddTable(script, "display");
            display["size"] = Callback(a => DynValue.NewTuple(DynValue.NewNumber(4), DynValue.NewNumber(24)));
            display["pos"] = Callback(a => DynValue.Nil);
            display["setText"] = Callback(a => DynValue.Nil);

            try
            {
                script.DoString(source);
            }
            catch (InterpreterException ex)
            {
                output.Append(ex.DecoratedMessage ?? ex.Message);
            }
            catch (Exception ex)
            {
                output.Append(ex.Message);
            }
            return output.ToString();
        }

        private static Table AddTable(Script script, string name)
        {
            Table table = new Table(script);
            script.Globals[name] = table;
            return table;
        }

        private static DynValue Callback(Func<CallbackArguments, DynValue> body)
        {
            return DynValue.NewCallback((context, args) => body(args));
        }

        private long Free(string printerPath)
        {
            string path = printerPath.Replace('\\', '/').TrimStart('/');
            long free;
            if (path == "card" || path.StartsWith("card/"))
            {
                free = CardCapacity - UsedBytes("card");
            }
            else
            {
                free = Capacity - UsedBytes("ffs") - UsedBytes("tmp");
            }
            return Math.Max(0, free);
        }

        private long UsedBytes(string device)
        {
            DirectoryInfo root = new DirectoryInfo(Path.Combine(_folder, device));
            long used = 0;
            if (root.Exists)
            {
                foreach (FileInfo file in root.GetFiles("*", SearchOption.AllDirectories))
                {
                    used += file.Length;
                }
            }
            return used;
        }

        private string ChangeUser(Connection connection, string name)
        {
            switch (name)
            {
                case "":
                    return _currentUser;
                case "user":
                    _currentUser = name;
                    return name;
                case "admin":
                    char[] salt = new char[8];
                    for (int i = 0; i < salt.Length; i++)
                    {
                        salt[i] = SaltChars[_random.Next(SaltChars.Length)];
                    }
                    connection.PendingSalt = new string(salt);
                    return connection.PendingSalt;
                default: return "-1";
            }
        }

        private string ReplyChallenge(Connection connection, string response)
        {
            string salt = connection.PendingSalt;
            connection.PendingSalt = null;
            if (salt == null || response != Expected(salt, Password ?? string.Empty))
            {
                return "DENIED";
            }
            _currentUser = "admin";
            return string.Empty;
        }

        /// <summary>
        /// The answer the client computes from the salt and the password.
        /// </summary>
        private static string Expected(string salt, string password)
        {
            using (RIPEMD160 ripemd160 = RIPEMD160.Create())
            {
                byte[] first = ripemd160.ComputeHash(Encoding.UTF8.GetBytes(salt.Substring(0, 2) + password));
                string round = salt.Substring(0, 2) + Convert.ToBase64String(first);
                byte[] second = ripemd160.ComputeHash(Encoding.UTF8.GetBytes(salt.Substring(2, 4) + round));
                return Convert.ToBase64String(second);
            }
        }
    }
}
