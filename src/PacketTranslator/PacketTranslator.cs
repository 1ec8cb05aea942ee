/*
 * Runs the packet translation as a Windows service. OnStart first waits for tracing to be set up,
 * logs the runtime environment and starts a background system thread. That thread lists the
 * TCP/IP-bound adapters through the filter driver, records their names in the registry, picks the
 * first as the default interface and builds a Translator from the registry once. It then starts a
 * second background thread that builds a new Translator from the registry every five seconds with
 * the same default interface. OnStop only logs and shuts tracing down, and the background threads
 * end with the process.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Trace;
using NdisApiWrapper;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace PacketTranslator
{
    public class PacketTranslator : ServiceBase
    {
        /// <summary>
        /// Static and started in OnStart. A Thread cannot be restarted, so a second OnStart in the
        /// same process throws from Start and lands in the catch there.
        /// </summary>
        private static readonly Thread SystemThread = new Thread(SystemInit) { IsBackground = true };        

        public PacketTranslator()
        {
            Tracing.Default.EnterMethod(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::Constructor");

            // Taken from the assembly's product name, the same name used for the event log source
            // and the tracing application.
            ServiceName = Application.ProductName;

            Tracing.Default.LeaveMethod(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::Constructor");
        }

        protected override void OnStart(string[] args)
        {
            // Start the tracing thread and wait until tracing is configured
            Tracing.Init();

            // Every trace call below depends on Tracing.Init having run, since the session level
            // and connections are only set by its first pass.
            Tracing.Default.EnterThread(Gurock.SmartInspect.Level.Message,
               "PacketTranslator::OnStart");

            Tracing.Default.LogObject(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::OnStart:System OS information", Environment.OSVersion);
            Tracing.Default.LogString(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::OnStart:System OS version", Environment.OSVersion.VersionString);
            Tracing.Default.LogAppDomain(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::OnStart:Application domain", AppDomain.CurrentDomain);
            Tracing.Default.LogArray(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::OnStart:Application domain assemblies", AppDomain.CurrentDomain.GetAssemblies());

            Tracing.Default.LogMessage("PacketTranslator::OnStart:Starting system thread");

            // A failure to start the thread is only logged, so the service still reports as
            // started.
            try
            {
                // Start worker threads
                SystemThread.Start();

                Tracing.Default.LogObject(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::OnStart:System thread started", SystemThread);
            }
            catch (Exception e)
            {
                Tracing.Default.LogException(
                    "PacketTranslator::OnStart:Error starting system thread", e);
            }
            finally
            {
                Tracing.Default.LeaveThread(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::OnStart");
            }
        }

        static void SystemInit()
        {            
            Tracing.Default.EnterThread(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::SystemInit");

            IntPtr driver = IntPtr.Zero;

            try
            {
                Tracing.Default.LogMessage("PacketTranslator::SystemInit:Opening filter driver");

                // Opens the driver by name. This handle is used here only to list the adapters.
                driver = Ndisapi.OpenFilterDriver("NDISRD");

                if (!Ndisapi.IsDriverLoaded(driver))
                    throw new ApplicationException("Error loading filter driver");

                Tracing.Default.LogMessage("PacketTranslator::SystemInit:Filter driver loaded successfully");

                Tracing.Default.LogMessage("PacketTranslator::SystemInit:Retrieving adapter list");

                // Filled by reference; m_nAdapterCount bounds the loop below.
                var adapters = new TCP_AdapterList();
                Ndisapi.GetTcpipBoundAdaptersInfo(driver, ref adapters);
                
                Tracing.Default.LogObject(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::SystemInit:Adapter list retrieved successfully", adapters);

                // Deleting the Interfaces key (with no error if it is absent) and then recreating
                // it drops the names of adapters that are gone. The key then lists only the
                // adapters found now, each as a value with empty data.
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\valdaNo\Packet Translator\Interfaces", false);      
                RegistryKey interfaces = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Packet Translator\Interfaces");

                string DefaultInterface = string.Empty;

                if (interfaces != null)
                {
                    for (var i = 0; i < adapters.m_nAdapterCount; i++)
                    {
                        string interfaceName = adapters.GetName(i);
                       
                        Tracing.Default.LogString(Gurock.SmartInspect.Level.Verbose,
                                "PacketTranslator::SystemInit:Interface found: " + i, interfaceName);

                        interfaces.SetValue(interfaceName, string.Empty);

                        // The first adapter in the list becomes the default interface. With no
                        // adapters it stays empty and is still passed on.
                        if (DefaultInterface == string.Empty)
                            DefaultInterface = interfaceName;
                    }
                    interfaces.Close();
                }
                Ndisapi.CloseFilterDriver(driver);
                // Reset so the finally block does not close the handle a second time.
                driver = IntPtr.Zero;

                Tracing.Default.LogDebug("PacketTranslator::SystemInit:Reading filters and actions from registry");

                RegistryKey homeKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Packet Translator");

                if (homeKey != null)
                {
                    // Built once with both flags set and then discarded; the polling thread
                    // repeats this with both flags cleared. Any exception before this point means
                    // the polling thread is never started.
                    new Translator(homeKey, DefaultInterface, true, true);
                    homeKey.Close();

                    var thread = new Thread(() => RegistryReaderWriter(DefaultInterface)) { IsBackground = true };
                    thread.Start();
                }
            }
            catch (Exception e)
            {
                Tracing.Default.LogException("PacketTranslator::SystemInit", e);
            }
            finally
            {
                // The driver is closed above once the adapters are listed, or here after a failure.
                if (driver != IntPtr.Zero)
                    Ndisapi.CloseFilterDriver(driver);

                Tracing.Default.LeaveThread(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::SystemInit");
            }
        }

        public static void RegistryReaderWriter(string DefaultInterface)
        {
            Tracing.Default.EnterThread(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::RegistryReaderWriter");
            
            try
            {
                // Polls every five seconds without end. The inner catch keeps one failed pass from
                // ending the loop, while an exception from the tracing or sleep calls reaches the
                // outer catch and ends the thread.
                while (true)
                {
                    Tracing.Default.LogDebug("PacketTranslator::RegistryReaderWriter:Reading translators from registry");

                    try
                    {
                        // Opened writable; while the key is missing, each pass is skipped until it
                        // appears. The key is closed even when the pass fails.
                        using (RegistryKey homeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Packet Translator", true))
                        if (homeKey != null)
                            new Translator(homeKey, DefaultInterface, false, false);
                    }
                    catch (Exception e)
                    {
                        Tracing.Default.LogException("PacketTranslator::RegistryReaderWriter", e);
                    }

                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                Tracing.Default.LogException("PacketTranslator::RegistryReaderWriter", e);
            }
            finally
            {
                Tracing.Default.LeaveThread(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::RegistryReaderWriter");
            }
        }

        protected override void OnStop()
        {
            Tracing.Default.EnterThread(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::OnStop");

            try
            {
                // Only logs here; the worker threads are background threads and end when the
                // process does.
                Tracing.Default.LogMessage(
                    "PacketTranslator::OnStop:Stopping threads...");

            }
            catch (Exception e)
            {
                Tracing.Default.LogException(
                    "PacketTranslator::OnStop:Error stopping service", e);
            }
            finally
            {
                // Tracing.Dispose after this block closes the process entry and releases the
                // inspector, so no trace call may come after it.
                Tracing.Default.LeaveThread(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::OnStop");
            }

            // Shutdown SmartInspect
            Tracing.Dispose();
        }
    }
}
