using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NdisApiWrapper;
using Xunit;

// Translators hand their filters and actions to one packet path, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PacketTranslator.Tests
{
    static class Helpers
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "PacketTranslator.Tests." + Guid.NewGuid());

        // Mono keeps HKLM in this folder from the first use of the registry on.
        static Helpers()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        public static RegistryKey Key(string path)
        {
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Packet Translator\" + path);
        }

        public static void Set(RegistryKey key, params object[] values)
        {
            for (var i = 0; i < values.Length; i += 2)
                key.SetValue((string)values[i], values[i + 1]);
        }

        /// <summary>
        /// A home key with a filter for the protocol's port 5060 and one action of the given values.
        /// </summary>
        public static RegistryKey Home(string name, string protocol, params object[] action)
        {
            Set(Key(name + @"\Filters\sip"), "ProtocolType", protocol,
                "DestinationPortRangeStart", 5060, "DestinationPortRangeEnd", 5060);
            Set(Key(name + @"\Actions\" + name), action);
            return Key(name);
        }

        public static Translator Translator(string name, params object[] action)
        {
            return new Translator(Home(name, "Udp", action), "lo", false, false);
        }

        /// <summary>
        /// An Ethernet frame from 10.0.0.1 to 10.0.0.2, the port on both ends, carrying the payload over UDP or TCP.
        /// </summary>
        public static INTERMEDIATE_BUFFER Frame(string payload, int port = 5060, ProtocolType protocol = ProtocolType.Udp, bool vlan = false)
        {
            int ip = vlan ? 18 : 14, transport = ip + 20, header = protocol == ProtocolType.Udp ? 8 : 20;
            var packet = new INTERMEDIATE_BUFFER { m_Length = (uint)(transport + header + payload.Length) };
            byte[] f = packet.m_IBuffer;
            if (vlan)
                f[12] = 0x81;
            f[ip - 2] = 0x08;
            f[ip] = 0x45;
            f[ip + 2] = (byte)((20 + header + payload.Length) >> 8);
            f[ip + 3] = (byte)(20 + header + payload.Length);
            f[ip + 9] = (byte)protocol;
            new byte[] { 10, 0, 0, 1, 10, 0, 0, 2 }.CopyTo(f, ip + 12);
            f[transport] = f[transport + 2] = (byte)(port >> 8);
            f[transport + 1] = f[transport + 3] = (byte)port;
            f[transport + 12] = 0x50;
            Encoding.ASCII.GetBytes(payload).CopyTo(f, transport + header);
            return packet;
        }

        public static string Payload(INTERMEDIATE_BUFFER packet, int at = 42)
        {
            return Encoding.ASCII.GetString(packet.m_IBuffer, at, (int)packet.m_Length - at);
        }

        /// <summary>
        /// The one's complement sum of the words, folded; 0xFFFF over a range holding its checksum.
        /// </summary>
        public static int Sum(byte[] data, int at, int length, int sum = 0)
        {
            for (var i = 0; i < length; i += 2)
                sum += data[at + i] << 8 | (i + 1 < length ? data[at + i + 1] : 0);
            while (sum > 0xFFFF)
                sum = (sum & 0xFFFF) + (sum >> 16);
            return sum;
        }
    }
}
