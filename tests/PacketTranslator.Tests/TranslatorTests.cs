/*
 * Drives Translate with frames built by Helpers and actions stored in the registry, one test per
 * action and for filter matching, lengths and checksums, and the fall-through on error. The last
 * test runs frames through the packet thread by dropping files into the NDISAPI_PACKETS folder and
 * reading what comes out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using NdisApiWrapper;
using Xunit;

namespace PacketTranslator.Tests
{
    public class TranslatorTests
    {
        /// <summary>
        /// The body "v=0\r\n" is 5 bytes, while its Content-Length says 0.
        /// </summary>
        const string Invite = "INVITE sip:bob@biloxi.com SIP/2.0\r\nCSeq: 1 INVITE\r\nContent-Length: 0\r\n\r\nv=0\r\n";

        [Fact]
        public void DropRemovesOnlySelectedPackets()
        {
            Translator translator = Helpers.Translator("Drop", "SelectorExpression", new[] { "^BYE" }, "Drop", 1);

            // Translate returns false only for the frame whose payload starts with BYE.
            Assert.False(translator.Translate(Helpers.Frame("BYE sip:bob@biloxi.com SIP/2.0\r\n\r\n")));
            Assert.True(translator.Translate(Helpers.Frame(Invite)));
        }

        [Fact]
        public void ReplaceRewritesEveryMatch()
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame(Invite);

            // $1 puts back the captured INVITE, so each one becomes INVITEX.
            Helpers.Translator("Replace", "SearchExpression", new[] { "(INVITE)" }, "Replace", "$1X").Translate(packet);

            Assert.Equal(Invite.Replace("INVITE", "INVITEX"), Helpers.Payload(packet));
        }

        [Fact]
        public void AddPutsEachLineAtTheEndOfTheHeaders()
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame(Invite);

            Helpers.Translator("Add", "Add", new[] { "X-A: 1", "X-B: 2" }).Translate(packet);

            Assert.Equal(Invite.Replace("0\r\n\r\n", "0\r\nX-A: 1\r\nX-B: 2\r\n\r\n"), Helpers.Payload(packet));
        }

        [Fact]
        public void FixDTMFDurationSetsTheDuration()
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame("INFO sip:b SIP/2.0\r\n\r\nSignal=5\r\nDuration=160\r\n");

            Helpers.Translator("DTMF", "FixDTMFDuration", 1, "FixDTMFDurationValue", 250).Translate(packet);

            Assert.EndsWith("\r\nSignal=5\r\nDuration=250\r\n", Helpers.Payload(packet));
        }

        [Fact]
        public void CalculateResponseComputesTheDigestOfEachAuthorizationHeader()
        {
            const string Parameters = "username=\"Mufasa\", realm=\"testrealm@host.com\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", uri=\"/dir/index.html\"";
            INTERMEDIATE_BUFFER packet = Helpers.Frame("GET /dir/index.html SIP/2.0\r\n" +
                "Authorization: Digest " + Parameters + ", qop=auth, nc=00000001, cnonce=\"0a4f113b\", response=\"0\"\r\n" +
                "Proxy-Authorization: Digest " + Parameters + ", response=\"0\"\r\n\r\n");

            // The credentials are those of RFC 2617's example, so the qop response is the
            // published one.
            Helpers.Translator("Digest", "CalculateResponse", 1, "Password", "Circle Of Life").Translate(packet);

            // RFC 2617's own example, and the same without qop.
            Assert.Contains("cnonce=\"0a4f113b\", response=\"6629fae49393a05397450978507c4ef1\"\r\n", Helpers.Payload(packet));
            Assert.Contains("uri=\"/dir/index.html\", response=\"670fd8c2df070c60b045671b8b24ff02\"\r\n", Helpers.Payload(packet));
        }

        [Fact]
        public void FixContentLengthCountsTheBody()
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame(Invite);

            Helpers.Translator("Length", "FixContentLength", 1).Translate(packet);

            Assert.Contains("Content-Length: 5\r\n", Helpers.Payload(packet));
        }

        [Fact]
        public void OnlyPacketsMatchingAFilterAreRewritten()
        {
            Translator translator = Helpers.Translator("Filter", "SearchExpression", new[] { "bob" }, "Replace", "eve");
            Func<INTERMEDIATE_BUFFER, int, bool> changed = (packet, at) =>
                translator.Translate(packet) && Helpers.Payload(packet, at).Contains("eve");

            // Payload offsets are 42 for UDP, 46 with a VLAN tag and 54 for TCP.
            Assert.True(changed(Helpers.Frame(Invite), 42));
            Assert.True(changed(Helpers.Frame(Invite, vlan: true), 46));
            // Port 5061 lies outside the filter's 5060 to 5060.
            Assert.False(changed(Helpers.Frame(Invite, 5061), 42));
            // The filter is for UDP, so a TCP frame passes unchanged.
            Assert.False(changed(Helpers.Frame(Invite, protocol: ProtocolType.Tcp), 54));
            Helpers.Set(Helpers.Key(@"Filter\Filters\sip"), "SourceAddress", "10.0.0.9");
            // A new instance is needed to see the new source address, since filters are read when
            // one is built.
            translator = new Translator(Helpers.Key("Filter"), "lo", false, false);
            Assert.False(changed(Helpers.Frame(Invite), 42));
        }

        [Theory]
        [InlineData(ProtocolType.Udp)]
        [InlineData(ProtocolType.Tcp)]
        public void ARewrittenPacketHasItsLengthsAndChecksumsRight(ProtocolType protocol)
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame(Invite, protocol: protocol);
            var translator = new Translator(Helpers.Home("Sum" + protocol, protocol.ToString(), "SearchExpression", new[] { "bob" }, "Replace", "robert"), "lo", false, false);

            translator.Translate(packet);

            byte[] f = packet.m_IBuffer;
            // 34 is 14 bytes of Ethernet plus 20 of IP, so this is the transport segment's length.
            int length = (int)packet.m_Length - 34;
            // bob becomes robert, 3 bytes more.
            Assert.Equal(Invite.Length + 3, length - (protocol == ProtocolType.Udp ? 8 : 20));
            Assert.Equal(length + 20, f[16] << 8 | f[17]);
            // A header whose checksum is right sums to 0xFFFF, its checksum field included.
            Assert.Equal(0xFFFF, Helpers.Sum(f, 14, 20));
            // The pseudo header adds both addresses at 26, the protocol and the segment length.
            Assert.Equal(0xFFFF, Helpers.Sum(f, 34, length, Helpers.Sum(f, 26, 8) + (int)protocol + length));
            if (protocol == ProtocolType.Udp)
                Assert.Equal(length, f[38] << 8 | f[39]);
        }

        [Fact]
        public void AnErrorLeavesThePacketAsItCame()
        {
            INTERMEDIATE_BUFFER packet = Helpers.Frame("INVITE without an end of headers");
            byte[] frame = (byte[])packet.m_IBuffer.Clone();

            // Without a blank line Add throws, so Translate returns true and the replaced text is
            // never written back.
            Assert.True(Helpers.Translator("Error", "SearchExpression", new[] { "INVITE" }, "Replace", "X", "Add", new[] { "X-A: 1" }).Translate(packet));
            Assert.Equal(frame, packet.m_IBuffer);
        }

        [Fact]
        public void FramesRunThroughTheDriverAndReloadedActionsApply()
        {
            string folder = Path.Combine(Helpers.Folder, "packets");
            // The packet thread reads frames from in/ under this folder and writes what it
            // forwards to out/.
            Environment.SetEnvironmentVariable("NDISAPI_PACKETS", folder);
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            byte[] Pass(INTERMEDIATE_BUFFER packet, string input, string output)
            {
                // Writing under a name without .send or .recv and then renaming keeps the reader
                // from taking a half-written frame.
                string written = Path.Combine(folder, "in", "frame");
                File.WriteAllBytes(written, packet.m_IBuffer.Take((int)packet.m_Length).ToArray());
                File.Move(written, Path.Combine(folder, "in", input));
                output = Path.Combine(folder, "out", output);
                // Waits up to ten seconds for the forwarded frame.
                for (var i = 0; i < 100 && !File.Exists(output); i++)
                    Thread.Sleep(100);
                return File.ReadAllBytes(output);
            }
            RegistryKey home = Helpers.Home("Driver", "Udp", "SearchExpression", new[] { "bob" }, "Replace", "eve");
            // The first network interface's name lets Start find an adapter, and true starts the
            // packet thread.
            new Translator(home, NetworkInterface.GetAllNetworkInterfaces()[0].Name, false, true);

            INTERMEDIATE_BUFFER other = Helpers.Frame(Invite, 5070);
            // Port 5070 matches no filter, so the frame comes out unchanged, and a .send frame
            // goes to the adapter.
            Assert.Equal(other.m_IBuffer.Take((int)other.m_Length), Pass(other, "1.send", "0001.adapter"));

            Helpers.Set(Helpers.Key(@"Driver\Actions\Added"), "Add", new[] { "X-A: 1" });
            // Building an instance without starting it still replaces the one the running thread
            // uses, so the next frame gets both actions.
            new Translator(home, "lo", false, false);
            // A .recv frame goes up to the stack, numbered 0002 as the second file in out/.
            byte[] frame = Pass(Helpers.Frame(Invite), "2.recv", "0002.stack");
            string payload = Encoding.ASCII.GetString(frame, 42, frame.Length - 42);
            Assert.Equal(Invite.Replace("bob", "eve").Replace("0\r\n\r\n", "0\r\nX-A: 1\r\n\r\n"), payload);
        }
    }
}
