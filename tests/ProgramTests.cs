/*
 * Runs the main V2GDecoderNet program in its -decode, -encode and default analyze modes and checks
 * the exact XML, the bytes and the console text it produces. The decode test checks the standard
 * request field by field in the ISO 15118-2 namespaces. The encode test chains decode, encode and
 * decode again to prove the roundtrip is byte-exact. The error test checks that every failure ends
 * with a single line on stderr and a failing exit code.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace V2GDecoderNet.Tests
{
    /// <summary>
    /// V2GDecoderNet's modes, started as the README says
    /// </summary>
    public class ProgramTests
    {
        static readonly XNamespace Body = "urn:iso:15118:2:2013:MsgBody";
        static readonly XNamespace Types = "urn:iso:15118:2:2013:MsgDataTypes";

        /// <summary>
        /// Joins a physical value's three children in a fixed order, so sample 1's EVTargetCurrent
        /// becomes "-1,3,1250"; a missing child throws inside the test.
        /// </summary>
        static string PhysicalValue(XElement req, string name)
        {
            var element = req.Element(Body + name)!;
            return string.Join(",", new[] { "Multiplier", "Unit", "Value" }.Select(n => element.Element(Types + n)!.Value));
        }

        [Fact]
        public void DecodeWritesOnlyTheXmlOfTheStandardRequest()
        {
            // An empty stderr and a clean parse of stdout show that -decode prints nothing but the
            // XML document.
            var (exitCode, stdout, stderr) = Programs.Run(Programs.Main, Programs.Root, "-decode", Programs.Sample(1));

            Assert.Equal(0, exitCode);
            Assert.Equal("", stderr);
            var xml = XDocument.Parse(Encoding.UTF8.GetString(stdout));
            Assert.Equal("4556303031323334", xml.Descendants("{urn:iso:15118:2:2013:MsgHeader}SessionID").Single().Value);
            var req = xml.Descendants(Body + "CurrentDemandReq").Single();
            // Comparing the full list of names also fixes their order, which the encoder has to
            // reproduce.
            Assert.Equal(new[] { "DC_EVStatus", "EVTargetCurrent", "EVMaximumVoltageLimit", "EVMaximumPowerLimit",
                "ChargingComplete", "RemainingTimeToBulkSoC", "EVTargetVoltage" }, req.Elements().Select(e => e.Name.LocalName));
            // The three DC_EVStatus children, in document order.
            Assert.Equal("true,0,57", string.Join(",", req.Element(Body + "DC_EVStatus")!.Elements().Select(e => e.Value)));
            Assert.Equal("-1,3,1250", PhysicalValue(req, "EVTargetCurrent"));
            Assert.Equal("0,4,450", PhysicalValue(req, "EVMaximumVoltageLimit"));
            Assert.Equal("3,5,90", PhysicalValue(req, "EVMaximumPowerLimit"));
            Assert.Equal("false", req.Element(Body + "ChargingComplete")!.Value);
            Assert.Equal("0,2,600", PhysicalValue(req, "RemainingTimeToBulkSoC"));
            Assert.Equal("-1,4,3980", PhysicalValue(req, "EVTargetVoltage"));
        }

        // 1 is the standard request; 4 a response with two limits, EVSEID, MeterInfo and
        // ReceiptRequired, whose event codes shrink with the grammar
        [Theory]
        [InlineData(1)]
        [InlineData(4)]
        public void EncodeWritesTheSampleBytesAndDecodesBackToTheSameXml(int sample)
        {
            string dir = Programs.NewTempDirectory();
            string xmlFile = Path.Combine(dir, "req.xml");
            // Decoding first gives the XML that -encode has to turn back into the sample.
            byte[] xml = Programs.Run(Programs.Main, dir, "-decode", Programs.Sample(sample)).Stdout;
            File.WriteAllBytes(xmlFile, xml);

            var (exitCode, exi, _) = Programs.Run(Programs.Main, dir, "-encode", xmlFile);
            Assert.Equal(0, exitCode);
            // -encode writes only the EXI body, so it is compared with the sample minus its 8-byte
            // V2GTP header.
            Assert.Equal(Programs.SampleBody(sample), exi);

            File.WriteAllBytes(Path.Combine(dir, "req.exi"), exi);
            // Decoding the header-less output must reproduce the first XML byte for byte.
            Assert.Equal(xml, Programs.Run(Programs.Main, dir, "-decode", "req.exi").Stdout);
        }

        [Fact]
        public void AnalyzeShowsStructureV2gtpIso1AnalysisAndXml()
        {
            // With only a file argument, the program analyzes it and prints a report followed by
            // the XML.
            var (exitCode, stdout, _) = Programs.Run(Programs.Main, Programs.Root, Programs.Sample(1));
            string output = Encoding.UTF8.GetString(stdout);

            Assert.Equal(0, exitCode);
            Assert.Contains("Raw hex data: 01 FE 80 01 00 00 00 26 80 98 02 11", output);
            // Offset 8 is where the body starts, right after the V2GTP header.
            Assert.Contains("EXI start pattern (0x8098) found at offset: 8", output);
            Assert.Contains("Protocol: V2G Transfer Protocol detected", output);
            Assert.Contains("Stripped V2GTP header: 8 bytes", output);
            Assert.Contains("SessionID: 4556303031323334 (EV001234)", output);
            Assert.Contains("EVRESSSOC: 57%", output);
            Assert.Contains("EVTargetCurrent:\n  Multiplier: -1\n  Unit: 3\n  Value: 1250", output);
            Assert.Contains("<ns3:CurrentDemandReq>", output);
        }

        [Theory]
        [InlineData("none", "Usage:")]
        [InlineData("missing", "Error reading file:")]
        [InlineData("empty", "Error decoding EXI: Error during EXI decoding: Unexpected end of stream")]
        [InlineData("truncated", "Error decoding EXI: Error during EXI decoding: Unexpected end of stream")]
        [InlineData("nobody", "Error encoding to EXI: Failed to encode XML to EXI: No Body element found in XML")]
        public void ErrorsEndWithTheirLineOnStderrAndExitCodeMinusOne(string input, string expected)
        {
            string dir = Programs.NewTempDirectory();
            // Every fixture is written on each run, whichever case is under test; the case picks
            // only the file name.
            File.WriteAllBytes(Path.Combine(dir, "empty"), new byte[0]);
            // The first 20 bytes of sample 1's body, so decoding runs out of input partway through
            // the message.
            File.WriteAllBytes(Path.Combine(dir, "truncated"), Programs.SampleBody(1)[..20]);
            File.WriteAllText(Path.Combine(dir, "nobody"),
                "<V2G_Message xmlns=\"urn:iso:15118:2:2013:MsgDef\"><Header/></V2G_Message>");
            // With no arguments the program prints usage; "nobody" goes to -encode and every other
            // input to -decode.
            string[] args = input switch
            {
                "none" => new string[0],
                "nobody" => new[] { "-encode", input },
                _ => new[] { "-decode", input },
            };

            var (exitCode, stdout, stderr) = Programs.Run(Programs.Main, dir, args);

            // The exit status is read modulo 256 on Unix-like systems, so an exit code of -1 shows
            // up as 255.
            Assert.Equal(255, exitCode);
            Assert.Empty(stdout);
            Assert.Contains(expected, stderr);
            // Stack-trace lines start with "   at ", so their absence shows that only the message
            // is printed.
            Assert.DoesNotContain("   at ", stderr);
        }
    }
}
