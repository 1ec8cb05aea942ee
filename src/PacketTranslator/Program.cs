/*
 * Entry point that hosts the service and writes failures to the Windows event log under the
 * product name, both exceptions thrown out of ServiceBase.Run and unhandled exceptions from any
 * thread.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using Trace;
using System.Diagnostics;
using System.Security.Permissions;

namespace PacketTranslator
{   
    static class Program
    {        
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        static void Main()
        {    
            // Registered before the service runs, so exceptions on the background threads are also
            // reported.
            AppDomain.CurrentDomain.UnhandledException +=new UnhandledExceptionEventHandler(UnhandledApplicationException);
            
            try
            {
                ServiceBase.Run(new PacketTranslator());      
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Application.ProductName, e.Message, EventLogEntryType.Error, 0);                
            }            
        }

        /// <summary>
        /// Event handler for unhandled exceptions in the application...
        /// </summary>
        static void UnhandledApplicationException(object Sender, UnhandledExceptionEventArgs e)
        {
            // Only the exception message is written, without its type or stack trace.
            Exception ex = (Exception)e.ExceptionObject;
            EventLog.WriteEntry(Application.ProductName, "Unhandled application exception" + Environment.NewLine + ex.Message, EventLogEntryType.Error, 0);
        }        
    }
}
