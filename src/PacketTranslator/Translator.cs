/*
 * Reads an interface name, filters and actions from a registry key, and can put that adapter of
 * the NDISRD filter driver into tunnel mode with a background thread that pulls each held frame.
 * The thread hands each frame to Translate on whichever instance was built last, then forwards it
 * on its way unless an action dropped it. Rewrite walks the Ethernet, optional 802.1Q, IPv4 and
 * TCP or UDP headers to find the payload, and checks the filters. It runs the enabled actions in
 * turn over the payload as text, and when the text changed it writes it back and recomputes the IP
 * length, the UDP length and both checksums.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using NdisApiWrapper;
using Trace;

namespace PacketTranslator
{
    /// <summary>
    /// The interface, filters and actions read from the home key. The first instance opens the
    /// driver and starts the packet thread; every instance hands its filters and actions on to
    /// that thread, so a reload takes effect without a restart.
    /// </summary>
    public class Translator
    {
        public string Interface = string.Empty;
        public Filters Filters;
        public Actions Actions;

        /// <summary>
        /// Every constructor sets this, and the packet thread reads it afresh for each frame, so
        /// frames read after a new instance is built see that instance's filters and actions.
        /// </summary>
        private static volatile Translator Current;
        /// <summary>
        /// Code page 28591 maps each byte to one char and back, so a payload's char count equals
        /// its byte count and every byte survives the round trip through string.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public Translator(RegistryKey homeKey, string DefaultInterface, bool tracing, bool start)
        {
            // An Interface value already in the key wins over DefaultInterface; writing it back
            // leaves the key holding the name in use.
            Interface = (string)homeKey.GetValue("Interface", DefaultInterface);
            homeKey.SetValue("Interface", Interface, RegistryValueKind.String);

            // CreateSubKey opens the subkey or makes it empty, so a home key without Filters or
            // Actions still loads.
            using (RegistryKey filters = homeKey.CreateSubKey("Filters"))
                Filters = new Filters(filters, tracing);
            using (RegistryKey actions = homeKey.CreateSubKey("Actions"))
                Actions = new Actions(actions, tracing);

            // Set before Start, so the packet thread never finds it null.
            Current = this;

            if (start)
                Start();
        }

        /// <summary>
        /// Puts the adapter named by Interface into tunnel mode and starts the packet thread.
        /// </summary>
        private void Start()
        {
            // Each failure below closes this handle before throwing.
            IntPtr driver = Ndisapi.OpenFilterDriver("NDISRD");

            if (!Ndisapi.IsDriverLoaded(driver))
            {
                Ndisapi.CloseFilterDriver(driver);
                throw new ApplicationException("Error loading filter driver");
            }

            var adapters = new TCP_AdapterList();
            Ndisapi.GetTcpipBoundAdaptersInfo(driver, ref adapters);

            IntPtr adapter = IntPtr.Zero;

            // The loop does not stop at a match, so when names repeat the last matching adapter is
            // used.
            for (var i = 0; i < adapters.m_nAdapterCount; i++)
                if (adapters.GetName(i) == Interface)
                    adapter = adapters.m_nAdapterHandle[i];

            if (adapter == IntPtr.Zero)
            {
                Ndisapi.CloseFilterDriver(driver);
                throw new ApplicationException("Interface not found: " + Interface);
            }

            // Tunnel mode in both directions holds sent and received frames for ReadPacket instead
            // of letting them pass.
            var mode = new ADAPTER_MODE
            {
                hAdapterHandle = adapter,
                dwFlags = Ndisapi.MSTCP_FLAG_SENT_TUNNEL | Ndisapi.MSTCP_FLAG_RECV_TUNNEL
            };
            Ndisapi.SetAdapterMode(driver, ref mode);

            // The driver signals this event when frames are queued; it is manual reset, so the
            // thread clears it itself once the queue is drained.
            var packetEvent = new ManualResetEvent(false);
            Ndisapi.SetPacketEvent(driver, adapter, packetEvent.SafeWaitHandle);

            // Only the driver, adapter and event are captured; the instance to translate with is
            // read from Current per frame.
            new Thread(() => PacketReaderWriter(driver, adapter, packetEvent)) { IsBackground = true }.Start();
        }

        private static void PacketReaderWriter(IntPtr driver, IntPtr adapter, ManualResetEvent packetEvent)
        {
            Tracing.Default.EnterThread(Gurock.SmartInspect.Level.Message,
                "PacketTranslator::PacketReaderWriter");

            try
            {
                // One request and one buffer are reused for every frame.
                var request = new ETH_REQUEST { hAdapterHandle = adapter };
                request.EthPacket.Buffer = new INTERMEDIATE_BUFFER();

                while (true)
                {
                    packetEvent.WaitOne();

                    // Reads until the queue is empty, so one signal can cover many frames.
                    while (Ndisapi.ReadPacket(driver, ref request))
                    {
                        // A dropped frame is neither sent to the adapter nor to the stack, so it
                        // simply disappears.
                        if (!Current.Translate(request.EthPacket.Buffer))
                            continue;

                        // Frames on their way out go on to the adapter, all others up to the
                        // TCP/IP stack, so each continues in the direction it was heading.
                        if (request.EthPacket.Buffer.m_dwDeviceFlags == Ndisapi.PACKET_FLAG_ON_SEND)
                            Ndisapi.SendPacketToAdapter(driver, ref request);
                        else
                            Ndisapi.SendPacketToMstcp(driver, ref request);
                    }

                    packetEvent.Reset();
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop, so after this the thread stops reading frames.
                Tracing.Default.LogException("PacketTranslator::PacketReaderWriter", e);
            }
            finally
            {
                Tracing.Default.LeaveThread(Gurock.SmartInspect.Level.Message,
                    "PacketTranslator::PacketReaderWriter");
            }
        }

        /// <summary>
        /// Rewrites a frame that a filter matches with the enabled actions. Returns false when an
        /// action drops it; after an exception the frame goes on as it came.
        /// </summary>
        public bool Translate(INTERMEDIATE_BUFFER packet)
        {
            try
            {
                return Rewrite(packet);
            }
            catch (Exception e)
            {
                Tracing.Default.LogException("PacketTranslator::Translator:Translate", e);
                // Rewrite changes the buffer only after every action has run and the new payload
                // is encoded, so an earlier exception leaves the frame as it was.
                return true;
            }
        }

        private bool Rewrite(INTERMEDIATE_BUFFER packet)
        {
            byte[] frame = packet.m_IBuffer;

            // An 802.1Q tag puts the EtherType of the payload four bytes further on.
            int ip = Word(frame, 12) == (int)EtherType.VLAN_tds ? 18 : 14;

            if (Word(frame, ip - 2) != (int)EtherType.IPv4)
                return true;

            // The protocol byte is at offset 9 of the IPv4 header.
            int protocol = frame[ip + 9];
            // The low nibble is the header length in 32-bit words: 0x45 gives 20 bytes, so the
            // transport header of an untagged frame starts at 34.
            int transport = ip + (frame[ip] & 0x0F) * 4;
            int payload;

            // TCP's data offset is the high nibble of byte 12: 0x50 gives 20 bytes, payload at 54;
            // UDP's header is always 8 bytes, payload at 42.
            if (protocol == (int)ProtocolType.Tcp)
                payload = transport + (frame[transport + 12] >> 4) * 4;
            else if (protocol == (int)ProtocolType.Udp)
                payload = transport + 8;
            else
                return true;

            // A frame is rewritten only when one filter matches on all five: protocol, both port
            // ranges and both addresses.
            if (!Filters.Any(f => (int)f.ProtocolType == protocol &&
                    InRange(Word(frame, transport), f.SourcePortRangeStart, f.SourcePortRangeEnd) &&
                    InRange(Word(frame, transport + 2), f.DestinationPortRangeStart, f.DestinationPortRangeEnd) &&
                    IsAddress(frame, ip + 12, f.SourceAddress) && IsAddress(frame, ip + 16, f.DestinationAddress)))
                return true;

            // The length comes from the IP total length, not from the buffer length, so Ethernet
            // padding stays out; e.g. ip 14, total 28 + n over UDP gives 14 + 28 + n − 42 = n.
            string original = Latin1.GetString(frame, payload, ip + Word(frame, ip + 2) - payload);
            string text = original;

            // Actions run in the order the collection holds them, each seeing the text the
            // previous one left.
            foreach (Action action in Actions.Where(a => a.Enabled))
            {
                if (!Regex.IsMatch(text, action.SelectorExpression))
                    continue;

                // Returning here also discards the changes of earlier actions, since nothing has
                // been written into the frame yet.
                if (action.Drop)
                {
                    Tracing.Default.LogString(Gurock.SmartInspect.Level.Verbose,
                        "PacketTranslator::Translator:Packet dropped by " + action.Name, text);
                    return false;
                }

                if (action.SearchExpression != string.Empty)
                    text = Regex.Replace(text, action.SearchExpression, action.Replace);

                // Add is split on Environment.NewLine with empty lines removed, and each line gets
                // CRLF; all go in just before the blank line, so HeaderEnd's exception reaches
                // Translate when there is none.
                if (action.Add != string.Empty)
                    text = text.Insert(HeaderEnd(text), string.Concat(action.Add
                        .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line + "\r\n")));

                if (action.FixDTMFDuration)
                    text = Regex.Replace(text, @"(?m)^Duration=[ \t]*\d+", "Duration=" + action.FixDTMFDurationValue);

                if (action.CalculateResponse)
                {
                    // The first run of non-space chars, e.g. GET in "GET /dir/index.html SIP/2.0".
                    string method = Regex.Match(text, @"^\S*").Value;
                    // Every Authorization and Proxy-Authorization line gets its response
                    // recomputed with the same method and password.
                    text = Regex.Replace(text, @"(?im)^(Proxy-)?Authorization:.*$",
                        header => Digest(header.Value, method, action.Password));
                }

                // HeaderEnd points at the blank line's CRLF, and the 2 skips it: for
                // "…Content-Length: 0\r\n\r\nv=0\r\n" the body is 5 chars, so 0 becomes 5.
                if (action.FixContentLength)
                    text = Regex.Replace(text, @"(?im)^(Content-Length[ \t]*:[ \t]*)\d+",
                        "${1}" + (text.Length - HeaderEnd(text) - 2));
            }

            // Unchanged text leaves the frame and its checksums untouched.
            if (text == original)
                return true;

            // Throws before anything is copied when the payload outgrows the buffer.
            byte[] data = Latin1.GetBytes(text);
            // Old payload bytes beyond the new end stay in the buffer but fall outside m_Length
            // and the IP length.
            Array.Copy(data, 0, frame, payload, data.Length);
            int length = payload + data.Length;
            bool udp = protocol == (int)ProtocolType.Udp;

            // The IP total length counts from the IP header to the new payload end.
            SetWord(frame, ip + 2, length - ip);
            // The field must be zero while the header is summed, or its old value would enter the
            // new checksum.
            SetWord(frame, ip + 10, 0);
            SetWord(frame, ip + 10, Checksum(Sum(frame, ip, transport - ip)));

            // UDP keeps its checksum at offset 6, TCP at 16.
            int checksum = transport + (udp ? 6 : 16);
            if (udp)
                SetWord(frame, transport + 4, length - transport);
            SetWord(frame, checksum, 0);
            // The pseudo header holds both addresses, the protocol and the segment length.
            int sum = Checksum(Sum(frame, ip + 12, 8) + protocol + length - transport + Sum(frame, transport, length - transport));
            // For UDP a checksum of 0 means none was computed, so a computed 0 is sent as its
            // equal 0xFFFF.
            SetWord(frame, checksum, udp && sum == 0 ? 0xFFFF : sum);

            // The driver sends m_Length bytes, so the frame grows or shrinks with the payload.
            packet.m_Length = (uint)length;

            Tracing.Default.LogString(Gurock.SmartInspect.Level.Verbose,
                "PacketTranslator::Translator:Packet changed", text);
            return true;
        }

        private static bool InRange(int port, int start, int end)
        {
            // A range of 0 to 0 matches any port; otherwise both ends count.
            return (start == 0 && end == 0) || (port >= start && port <= end);
        }

        private static bool IsAddress(byte[] frame, int at, string address)
        {
            // An empty address matches any; text that IPAddress.Parse rejects throws, and
            // Translate then passes the frame on.
            return address == string.Empty ||
                IPAddress.Parse(address).Equals(new IPAddress(frame.Skip(at).Take(4).ToArray()));
        }

        /// <summary>
        /// Where the empty line that ends the header block starts.
        /// </summary>
        private static int HeaderEnd(string text)
        {
            // E.g. "A\r\n\r\nB" finds 1 here and returns 3.
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);

            if (end < 0)
                throw new FormatException("The payload has no empty line after its headers");

            return end + 2;
        }

        /// <summary>
        /// Computes the digest response anew (RFC 2617) from the header's own parameters.
        /// </summary>
        private static string Digest(string header, string method, string password)
        {
            // Reads a parameter's value with or without quotes, up to a quote, comma or CR; a
            // missing parameter gives an empty string.
            Func<string, string> value = name => Regex.Match(header,
                @"\b" + name + @"[ \t]*=[ \t]*""?([^"",\r]*)", RegexOptions.IgnoreCase).Groups[1].Value;

            string ha1 = Md5(value("username") + ":" + value("realm") + ":" + password);
            string ha2 = Md5(method + ":" + value("uri"));
            // With a qop the response also covers nc, cnonce and qop; without one it is
            // MD5(HA1:nonce:HA2).
            string response = value("qop") == string.Empty
                ? Md5(ha1 + ":" + value("nonce") + ":" + ha2)
                : Md5(ha1 + ":" + value("nonce") + ":" + value("nc") + ":" + value("cnonce") + ":" + value("qop") + ":" + ha2);

            // Only a quoted hex response is replaced, its prefix kept by ${1}; a header without
            // one comes back unchanged.
            return Regex.Replace(header, @"(\bresponse[ \t]*=[ \t]*"")[0-9a-f]*", "${1}" + response, RegexOptions.IgnoreCase);
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Latin1.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static int Word(byte[] data, int at)
        {
            // Reads a big-endian 16-bit field.
            return data[at] << 8 | data[at + 1];
        }

        /// <summary>
        /// Writes the low 16 bits big-endian; higher bits are dropped.
        /// </summary>
        private static void SetWord(byte[] data, int at, int value)
        {
            data[at] = (byte)(value >> 8);
            data[at + 1] = (byte)value;
        }

        /// <summary>
        /// Adds big-endian words; an odd length pads the last byte with a zero low byte, as the
        /// Internet checksum requires.
        /// </summary>
        private static long Sum(byte[] data, int at, int length)
        {
            long sum = 0;

            for (var i = 0; i < length; i += 2)
                sum += data[at + i] << 8 | (i + 1 < length ? data[at + i + 1] : 0);

            return sum;
        }

        /// <summary>
        /// Folds the carries back in, then complements: 0x1FFFE folds to 0xFFFE + 1 = 0xFFFF, which
        /// complements to 0.
        /// </summary>
        private static int Checksum(long sum)
        {
            while (sum > 0xFFFF)
                sum = (sum & 0xFFFF) + (sum >> 16);

            return (int)~sum & 0xFFFF;
        }
    }
}
