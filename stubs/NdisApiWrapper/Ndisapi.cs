// Stand-in for the .NET wrapper of the WinpkFilter packet filter driver, a device that is not
// here; it holds only the members that src/ calls. The adapters bound to TCP/IP are this
// machine's network interfaces. Frames travel through files: with NDISAPI_PACKETS naming a
// folder, each *.send (from this machine's stack) or *.recv (from the network) file in its in/
// folder is one raw Ethernet frame, handed to ReadPacket in name order on an adapter in tunnel
// mode and then removed; each frame sent on is written to out/ as NNNN.adapter or NNNN.stack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace NdisApiWrapper
{
    public struct TCP_AdapterList
    {
        public int m_nAdapterCount;
        public IntPtr[] m_nAdapterHandle;
        internal string[] Names;

        public string GetName(int i)
        {
            return Names[i];
        }
    }

    public struct ADAPTER_MODE
    {
        public IntPtr hAdapterHandle;
        public uint dwFlags;
    }

    public class INTERMEDIATE_BUFFER
    {
        public uint m_dwDeviceFlags;
        public uint m_Length;
        public byte[] m_IBuffer = new byte[1514];
    }

    public struct NDISRD_ETH_Packet
    {
        public INTERMEDIATE_BUFFER Buffer;
    }

    public struct ETH_REQUEST
    {
        public IntPtr hAdapterHandle;
        public NDISRD_ETH_Packet EthPacket;
    }

    public static class Ndisapi
    {
        public const uint MSTCP_FLAG_SENT_TUNNEL = 1;
        public const uint MSTCP_FLAG_RECV_TUNNEL = 2;
        public const uint PACKET_FLAG_ON_SEND = 1;
        public const uint PACKET_FLAG_ON_RECEIVE = 2;

        private static readonly Dictionary<IntPtr, uint> Modes = new Dictionary<IntPtr, uint>();
        // Keeps the timers that signal packet events from being collected.
        private static readonly List<Timer> Signals = new List<Timer>();

        public static IntPtr OpenFilterDriver(string name)
        {
            return new IntPtr(1);
        }

        public static bool IsDriverLoaded(IntPtr driver)
        {
            return driver != IntPtr.Zero;
        }

        public static void CloseFilterDriver(IntPtr driver)
        {
        }

        public static bool GetTcpipBoundAdaptersInfo(IntPtr driver, ref TCP_AdapterList adapters)
        {
            adapters.Names = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).ToArray();
            adapters.m_nAdapterCount = adapters.Names.Length;
            adapters.m_nAdapterHandle = adapters.Names.Select((n, i) => new IntPtr(i + 1)).ToArray();
            return true;
        }

        public static bool SetAdapterMode(IntPtr driver, ref ADAPTER_MODE mode)
        {
            lock (Modes) Modes[mode.hAdapterHandle] = mode.dwFlags;
            return true;
        }

        public static bool SetPacketEvent(IntPtr driver, IntPtr adapter, SafeWaitHandle handle)
        {
            var packetEvent = new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = handle };
            lock (Signals)
                Signals.Add(new Timer(state => { if (Frames(adapter).Any()) packetEvent.Set(); }, null, 0, 100));
            return true;
        }

        public static bool ReadPacket(IntPtr driver, ref ETH_REQUEST request)
        {
            string frame = Frames(request.hAdapterHandle).FirstOrDefault();
            if (frame == null)
                return false;

            byte[] data = File.ReadAllBytes(frame);
            File.Delete(frame);
            INTERMEDIATE_BUFFER buffer = request.EthPacket.Buffer;
            Array.Clear(buffer.m_IBuffer, 0, buffer.m_IBuffer.Length);
            Array.Copy(data, buffer.m_IBuffer, data.Length);
            buffer.m_Length = (uint)data.Length;
            buffer.m_dwDeviceFlags = frame.EndsWith(".send") ? PACKET_FLAG_ON_SEND : PACKET_FLAG_ON_RECEIVE;
            return true;
        }

        public static bool SendPacketToAdapter(IntPtr driver, ref ETH_REQUEST request)
        {
            return Send(request, "adapter");
        }

        public static bool SendPacketToMstcp(IntPtr driver, ref ETH_REQUEST request)
        {
            return Send(request, "stack");
        }

        // The frames waiting in in/ for an adapter in tunnel mode, in name order.
        private static IEnumerable<string> Frames(IntPtr adapter)
        {
            uint mode;
            lock (Modes) Modes.TryGetValue(adapter, out mode);
            string folder = Folder("in");
            if ((mode & (MSTCP_FLAG_SENT_TUNNEL | MSTCP_FLAG_RECV_TUNNEL)) == 0 || !Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder).Where(f => f.EndsWith(".send") || f.EndsWith(".recv"))
                .OrderBy(f => f, StringComparer.Ordinal);
        }

        private static bool Send(ETH_REQUEST request, string destination)
        {
            string folder = Folder("out");
            Directory.CreateDirectory(folder);
            INTERMEDIATE_BUFFER buffer = request.EthPacket.Buffer;
            string name = string.Format("{0:D4}.{1}", Directory.GetFiles(folder).Length + 1, destination);
            File.WriteAllBytes(Path.Combine(folder, name), buffer.m_IBuffer.Take((int)buffer.m_Length).ToArray());
            return true;
        }

        private static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("NDISAPI_PACKETS");
            return root == null ? null : Path.Combine(root, name);
        }
    }
}
