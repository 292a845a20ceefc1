#define TRACE

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Ralnevan.Log
{
    
    public static class Logger
    {
        private static TextWriterTraceListener _debugListener = null;
        /// <summary>
        /// The switch is named "General", so an application config file can set its level by that
        /// name; without one it starts at Error.
        /// </summary>
        private static readonly TraceSwitch traceSwitch = new TraceSwitch("General", "Application Debug Output", "Error");

        [DefaultValue(TraceLevel.Info)]
        public static TraceLevel Level
        {
            get { return traceSwitch.Level; }
            set { traceSwitch.Level = value; }
        }


        public static string LogFilePath { get; private set; }
        public static void SetLogfilePath(string path)
        {
            LogFilePath = path;

            if (String.IsNullOrEmpty(path))
            {
                // Turn off tracing to log file
                if (_debugListener != null) 
                {
                    _debugListener.Flush();
                    _debugListener.Close();
                }

                if (Trace.Listeners.Contains(_debugListener))
                    Trace.Listeners.Remove(_debugListener);

                return;
            }

            // A listener for an earlier path is closed and removed first, so only the new file
            // gets the trace lines.
            if (_debugListener != null)
            {
                _debugListener.Close();
                Trace.Listeners.Remove(_debugListener);
            }

            // The file is deleted so every new path starts an empty log; a failed delete is
            // ignored and the listener is still created.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception )
            {}

            _debugListener = new TextWriterTraceListener(path);
            Trace.Listeners.Add(_debugListener);
            // Each line is flushed as it is written, so the file is complete even if the process
            // ends without closing the listener.
            Trace.AutoFlush = true;
        }


        /// <summary>
        /// Writes whatever the switch level is, with no filtering.
        /// </summary>
        public static void WriteLine(string message)
        {
            string dbgMessage = String.Format("[{0}] {1}", DateTime.Now, message);
            Trace.WriteLine(dbgMessage);
        }

        /// <summary>
        /// Write information message if tracing info is enabled
        /// </summary>
        /// <param name="infoMessage"></param>
        public static void WriteLineInfo(string infoMessage)
        {
            string dbgMessage = String.Format("[{0}] {1}", DateTime.Now, infoMessage);
            if (traceSwitch.Level >= TraceLevel.Info)
                Trace.WriteLine(dbgMessage);
        }

        /// <summary>
        /// Write information message if tracing verbose is enabled
        /// </summary>
        /// <param name="verboseMessage"></param>
        public static void WriteLineVerbose(string verboseMessage)
        {
            string dbgMessage = String.Format("[{0}] {1}", DateTime.Now, verboseMessage);
            // Verbose is the highest TraceLevel, so equality here matches the >= test used by the
            // other methods.
            if (traceSwitch.Level == TraceLevel.Verbose)
                Trace.WriteLine(dbgMessage);
        }

        /// <summary>
        /// Write debug message according to override tracing level and log file destination
        /// </summary>
        /// <param name="message"></param>
        /// <param name="messageLevel"></param>
        public static void WriteLine(string message, TraceLevel messageLevel)
        {
            string dbgMessage = String.Format("[{0}] {1}", DateTime.Now, message);
            // Off is excluded explicitly because its value is zero, so it would otherwise pass the
            // comparison at every switch level.
            if (messageLevel != TraceLevel.Off && traceSwitch.Level >= messageLevel)
                Trace.WriteLine(dbgMessage);
        }
    }
}
