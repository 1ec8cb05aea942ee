// Stand-in for Gurock SmartInspect, which no package registry here serves. It holds only the
// members that src/ calls. An enabled inspector writes each entry whose level is at least its
// session's level as one text line (time, level, title, value) to the file of a
// file(filename=..., append=...) connection; other file options are ignored. A pipe(...)
// connection would go to the SmartInspect Console, a viewer program that is not here: it is
// accepted and gets nothing.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public enum Level { Debug, Verbose, Message, Warning, Error, Fatal, Control }

    public enum ClockResolution { Standard, HighResolution }

    public class SmartInspect : IDisposable
    {
        private readonly object Lock = new object();
        private string connections = string.Empty;
        private string FileName;

        /// <summary>
        /// The application name is ignored here; SmartInspect keeps it as its AppName.
        /// </summary>
        public SmartInspect(string appName) { }

        public Level DefaultLevel { get; set; }
        public ClockResolution Resolution { get; set; }
        public bool Enabled { get; set; }

        public string Connections
        {
            get { return connections; }
            set
            {
                connections = value ?? string.Empty;
                Match file = Regex.Match(connections, @"file\(filename=""([^""]*)""(.*?)\)");
                FileName = file.Success ? file.Groups[1].Value : null;
                if (file.Success && file.Groups[2].Value.Contains("append=false"))
                    lock (Lock) File.WriteAllText(FileName, string.Empty);
            }
        }

        /// <summary>
        /// The name is ignored here, unlike SmartInspect, whose session carries the name it was
        /// added under.
        /// </summary>
        public Session AddSession(string name)
        {
            return new Session(this);
        }

        internal void Write(Session session, Level level, string title, string value)
        {
            if (!Enabled || level < session.Level || FileName == null)
                return;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}",
                DateTime.Now, level, title, value, Environment.NewLine);
            lock (Lock) File.AppendAllText(FileName, line);
        }

        /// <summary>
        /// Here Dispose only turns logging off; SmartInspect also disconnects its connections.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
        }
    }

    public class Session
    {
        private readonly SmartInspect Parent;

        internal Session(SmartInspect parent)
        {
            Parent = parent;
        }

        public Level Level { get; set; }

        public void EnterProcess(Level level, string name) { Parent.Write(this, level, "Enter process", name); }
        public void LeaveProcess(Level level, string name) { Parent.Write(this, level, "Leave process", name); }
        public void EnterThread(Level level, string name) { Parent.Write(this, level, "Enter thread", name); }
        public void LeaveThread(Level level, string name) { Parent.Write(this, level, "Leave thread", name); }
        public void EnterMethod(Level level, string name) { Parent.Write(this, level, "Enter method", name); }
        public void LeaveMethod(Level level, string name) { Parent.Write(this, level, "Leave method", name); }

        public void LogMessage(string title) { Parent.Write(this, Level.Message, title, string.Empty); }
        public void LogDebug(string title) { Parent.Write(this, Level.Debug, title, string.Empty); }
        public void LogString(Level level, string title, string value) { Parent.Write(this, level, title, value); }
        public void LogObject(Level level, string title, object value) { Parent.Write(this, level, title, Convert.ToString(value)); }
        public void LogAppDomain(Level level, string title, AppDomain domain) { Parent.Write(this, level, title, domain.FriendlyName); }

        public void LogArray(Level level, string title, Array array)
        {
            Parent.Write(this, level, title, string.Join(", ", array.Cast<object>()));
        }

        public void LogException(string title, Exception e) { Parent.Write(this, Level.Error, title, Convert.ToString(e)); }

        public void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            LogException("Unhandled exception", e.ExceptionObject as Exception);
        }

        public void ClearAll() { Parent.Write(this, Level.Control, "Clear all", string.Empty); }
        public void ClearLog() { Parent.Write(this, Level.Control, "Clear log", string.Empty); }
        public void ClearProcessFlow() { Parent.Write(this, Level.Control, "Clear process flow", string.Empty); }
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect("Auto");
        public static readonly Session Main = Si.AddSession("Main");
    }
}
