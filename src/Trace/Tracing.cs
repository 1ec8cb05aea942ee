/*
 * Configures a SmartInspect session shared by the whole service from registry settings that a
 * background thread re-reads every two seconds. The static constructor creates the inspector, the
 * session and the thread; Init starts the thread and blocks until its first pass has applied the
 * settings. Each pass reads the level, pipe, file and log path values, writes them back,
 * reconfigures the inspector's connections and level, and clears the log on the first pass and
 * then every five minutes. Dispose ends the process entry and releases the inspector.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Gurock.SmartInspect;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;

namespace Trace
{
    /// <summary>
    /// Wraps the SmartInspect object to provide standardized tracing
    /// capabilities for the service.
    /// </summary>
    public static class Tracing
    {
        /// <summary>
        /// Started only by Init. Calling Init twice throws, because a Thread can only be started
        /// once.
        /// </summary>
        private static readonly Thread CheckTracingThread;
        /// <summary>
        /// Set after every pass, failed or not, so Init's wait ends after the first pass; it is
        /// never reset.
        /// </summary>
        private static readonly ManualResetEvent CheckTracingFinishedThreadEvent;
        private static readonly SmartInspect InspectorPacketTranslator;
        public static Session Default;
        public static string DefaultPrefix;

        private static int TracingTranslator;
        private static bool TracingPipe;
        private static bool TracingFile;
        private static string TracingPath;
        
        private static DateTime TracingLastLogClearing;
        private static bool Cleared;
        
        static Tracing()
        {
            CheckTracingThread = new Thread(CheckTracing) { IsBackground = true };
            CheckTracingFinishedThreadEvent = new ManualResetEvent(false);
            InspectorPacketTranslator = new SmartInspect(Application.ProductName);
            InspectorPacketTranslator.DefaultLevel = Level.Control;
            InspectorPacketTranslator.Resolution = ClockResolution.HighResolution;
            DefaultPrefix = "PacketTranslator::";
            TracingPath = Path.Combine(Application.StartupPath, "Traces");
            Default = InspectorPacketTranslator.AddSession("PacketTranslator");

            AppDomain.CurrentDomain.UnhandledException += Default.UnhandledExceptionHandler;                        
        }

        public static void Init()
        {
            CheckTracingThread.Start();
            CheckTracingFinishedThreadEvent.WaitOne();
        }
        
        private static void CheckTracing()
        {
            while (true)
            {
                try
                {
                    // CreateSubKey opens or creates the key as writable. The fallbacks are only
                    // used if it returns null, and the last one is read-only, so the SetValue
                    // calls would throw there and be logged below. The key is closed at the end of
                    // each pass.
                    using (RegistryKey tracingKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Packet Translator\Tracing") ??
                                     Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Packet Translator\Tracing", true) ??
                                     Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Reporting Services\Tracing"))
                    if (tracingKey != null)
                    {
                        TracingPath = tracingKey.GetValue("LogPath", Path.Combine(Application.StartupPath, "Traces")).ToString();

                        // CreateDirectory throws for an invalid or inaccessible path. That sends
                        // the pass to the catch, and the previous settings are kept.
                        Directory.CreateDirectory(TracingPath);

                        if (!Directory.Exists(TracingPath))
                            TracingPath = Path.Combine(Application.StartupPath, "Traces");

                        // A value that is not a number makes TryParse set the level to 0, which
                        // disables tracing. For example, "abc" gives 0 and is written back as the
                        // DWord 0.
                        int.TryParse(tracingKey.GetValue("Translator", "4").ToString(), out TracingTranslator);
                        // Only "1" turns file or pipe logging on. Missing values default to file
                        // on and pipe off.
                        TracingFile = tracingKey.GetValue("LogFile", "1").ToString() == "1";
                        TracingPipe = tracingKey.GetValue("LogPipe", "0").ToString() == "1";

                        // Writing back gives each value a DWord or string kind, so a setting
                        // entered as a string is stored as a number. The booleans are written as 1
                        // or 0.
                        tracingKey.SetValue("Translator", TracingTranslator, RegistryValueKind.DWord);
                        tracingKey.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
                        tracingKey.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
                        tracingKey.SetValue("LogPath", TracingPath, RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    // The exception is reported through SmartInspect's default SiAuto instance
                    // over the pipe and in the event log. The values from the previous pass stay
                    // in effect for the configuration step below.
                    SiAuto.Si.Connections = "pipe(reconnect=true, reconnect.interval=10)";
                    SiAuto.Main.LogException(DefaultPrefix + "Tracing:CheckTracing", e);
                    EventLog.WriteEntry(Application.ProductName, e.Message, EventLogEntryType.Warning, 0);
                }

                try
                {
                    // Runs on every pass, even after a failed read, using the fields as they
                    // stand.
                    ConfigureInspector(InspectorPacketTranslator, Default, TracingTranslator, @"PacketTranslator.sil", TracingPipe, TracingFile);

                    if (!Cleared)
                    {
                        // The first pass wipes the viewer and starts a process entry. Each later
                        // clear drops the log and the process flow and starts a new entry.
                        Default.ClearAll();
                        Default.EnterProcess(Level.Message, Application.ProductName);
                        TracingLastLogClearing = DateTime.Now;
                        Cleared = true;
                    }
                    else
                    {
                        // Clear the log every 300 seconds...
                        if (DateTime.Now.Subtract(TracingLastLogClearing).TotalSeconds > 300)
                        {
                            Default.ClearLog();
                            Default.ClearProcessFlow();
                            Default.EnterProcess(Level.Message, Application.ProductName);
                            TracingLastLogClearing = DateTime.Now;
                        }
                    }
                }
                catch (Exception e)
                {
                    SiAuto.Si.Connections = "pipe(reconnect=true, reconnect.interval=10)";
                    SiAuto.Main.LogException("PacketTranslator::Tracing:CheckTracing", e);
                    EventLog.WriteEntry(Application.ProductName, e.Message, EventLogEntryType.Warning, 0);
                }

                CheckTracingFinishedThreadEvent.Set();

                Thread.Sleep(2000);
            }
// ReSharper disable once FunctionNeverReturns
        }

        private static void ConfigureInspector(SmartInspect Inspector, Session Session, int LogLevel,
            string LogFile, bool PipeLogging, bool FileLogging)
        {
            Level SessionLevel;
            
            var SmartInspectProtocolFile =
                string.Format(@"file(filename=""{0}"", maxsize=20480, append=false)", Path.Combine(TracingPath, LogFile));
                        
            // Maps the stored number to a session level. Any value outside 0 to 6 falls back to
            // Message; for example, 9 logs at Message.
            switch (LogLevel)
            {
                case 0:   // Disabled
                    SessionLevel = Level.Control;
                    break;
                case 1:   // Fatal
                    SessionLevel = Level.Fatal;
                    break;
                case 2:   // Error
                    SessionLevel = Level.Error;
                    break;
                case 3:   // Warning
                    SessionLevel = Level.Warning;
                    break;
                case 4:   // Message
                    SessionLevel = Level.Message;
                    break;
                case 5:   // Verbose
                    SessionLevel = Level.Verbose;
                    break;
                case 6:   // Debug
                    SessionLevel = Level.Debug;
                    break;
                default:  // Other
                    SessionLevel = Level.Message;
                    break;
            }

            // Level and connections are only assigned when they change, so an unchanged pass every
            // two seconds leaves the open connections alone.
            if (Session.Level != SessionLevel)
                Session.Level = SessionLevel;
               
            var SmartInspectProtocols = new List<string> { };

            if (PipeLogging)
                SmartInspectProtocols.Add("pipe(reconnect=true, reconnect.interval=10)");

            if (FileLogging)
                SmartInspectProtocols.Add(SmartInspectProtocolFile);

            string NewProtocol = string.Join(",", SmartInspectProtocols.ToArray());

            if (Inspector.Connections != NewProtocol)
                Inspector.Connections = NewProtocol;

            // Tracing is enabled only with at least one output and a level other than 0. For
            // example, level 4 with only file logging enables the file connection at Message
            // level.
            Inspector.Enabled = (SmartInspectProtocols.Count > 0) && (LogLevel != 0);
        }

        public static void Dispose()
        {
            Default.LeaveProcess(Level.Message, Application.ProductName);

            // Exceptions from disposing the inspector are swallowed, so they do not leave Dispose.
            try
            {
                if (InspectorPacketTranslator != null)
                    InspectorPacketTranslator.Dispose();
            }
            catch
            {
            }
        }
    }
}
