/*
 * Runs the V2GDecoderNetExact program through its command-line commands and checks its console
 * text and the files it writes. Each test starts the built program from the Exact project folder,
 * as a user would, through the shared Programs helpers. Tests that write files use a fresh
 * temporary folder, so runs never share output. Some tests feed deliberately altered copies of the
 * sample files to show which changes the program rejects or counts as failures.
 */
using System;
using System.IO;
using Xunit;

namespace V2GDecoderNet.Tests
{
    /// <summary>
    /// ProgramExact's commands, started from V2GDecoderNet/Exact as the README says
    /// </summary>
    public class ProgramExactTests
    {
        /// <summary>
        /// Relative paths and the program's default inputs resolve against this folder, which sits
        /// two levels below the repository root where the test*.exi samples live.
        /// </summary>
        static readonly string WorkingDirectory = Path.Combine(Programs.Root, "V2GDecoderNet", "Exact");

        static string Run(params string[] args) => Programs.RunText(Programs.Exact, WorkingDirectory, args);

        [Fact]
        public void DecodeExactWritesTheFieldsAsXml()
        {
            string dir = Programs.NewTempDirectory();
            string output = Path.Combine(dir, "test4.xml");

            // The third argument names the XML file; the program echoes that exact path, so the
            // whole path is matched.
            Assert.Contains("XML written to: " + output, Run("decode-exact", Programs.Sample(4), output));
            string xml = File.ReadAllText(output);
            Assert.Contains("<ResponseCode>OK</ResponseCode>", xml);
            Assert.Contains("<EVSEStatusCode>EVSE_Ready</EVSEStatusCode>", xml);
            Assert.Contains("<EVSEID>DE*ABC*E123</EVSEID>", xml);

            // Copying the sample next to a known name shows the default output name: with no
            // second argument, req.exi is written as req._exact.xml in the same folder.
            File.Copy(Programs.Sample(1), Path.Combine(dir, "req.exi"));
            Run("decode-exact", Path.Combine(dir, "req.exi"));
            Assert.Contains("<Value>3980</Value>", File.ReadAllText(Path.Combine(dir, "req._exact.xml")));
        }

        [Fact]
        public void DecodeExactOnAMissingOrNoFileEndsWithItsError()
        {
            // The relative name resolves against the working directory, so the error quotes it
            // unchanged.
            Assert.Contains("Error: Input file not found: nothere.exi", Run("decode-exact", "nothere.exi"));
            Assert.Contains("Error: Input file required for decode-exact command", Run("decode-exact"));
        }

        [Fact]
        public void EncodeExactWritesTheTestMessageThatDecodeExactReadsBack()
        {
            string dir = Programs.NewTempDirectory();
            string exi = Path.Combine(dir, "test.exi"), xml = Path.Combine(dir, "test.xml");

            // The "params" argument makes the program build its own fixed test message instead of
            // reading an input.
            Assert.Contains("EXI written to: " + exi, Run("encode-exact", "params", exi));
            // Only the leading byte is checked here; the decode that follows checks the content.
            Assert.Equal(0x80, File.ReadAllBytes(exi)[0]);
            Run("decode-exact", exi, xml);
            string text = File.ReadAllText(xml);
            Assert.Contains("<ResponseCode>OK</ResponseCode>", text);
            Assert.Contains("<EVSEStatusCode>EVSE_Ready</EVSEStatusCode>", text);
            // The generated message carries a one-character EVSEID, unlike sample 4's DE*ABC*E123.
            Assert.Contains("<EVSEID>Z</EVSEID>", text);
            Assert.Contains("<SAScheduleTupleID>1</SAScheduleTupleID>", text);
        }

        [Fact]
        public void TestExactFindsASampleIdenticalAndAChangedByteNot()
        {
            // With no file argument the command picks its own input and compares the re-encoded
            // bytes with it.
            string output = Run("test-exact");
            Assert.Contains("Files identical:   YES", output);
            Assert.Contains("Exact roundtrip test PASSED", output);

            string dir = Programs.NewTempDirectory();
            byte[] data = File.ReadAllBytes(Programs.Sample(4));
            data[9] ^= 0x02; // 0x98 becomes 0x9A: event code 77 where V2G_Message's 76 is due
            File.WriteAllBytes(Path.Combine(dir, "changed.exi"), data);
            // The decode fails at the very first element, so no roundtrip result is printed.
            output = Run("test-exact", Path.Combine(dir, "changed.exi"));
            Assert.Contains("Error: Unknown event code 77, expected START_ELEMENT V2G_Message (76)", output);
            Assert.DoesNotContain("PASSED", output);
        }

        [Fact]
        public void TestAllExactPassesTheFiveSamples()
        {
            Assert.Contains("=== Summary: 5/5 tests passed ===", Run("test-all-exact"));
        }

        [Fact]
        public void TestAllExactCountsOnlyIdenticalFiles()
        {
            string root = Programs.NewTempDirectory();
            // The program looks for test1..test5.exi two levels above its working directory; a/b
            // under the temporary root copies that layout, so altered samples can be used without
            // touching the real ones.
            string work = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;
            for (int i = 1; i <= 5; i++) File.Copy(Programs.Sample(i), Path.Combine(root, $"test{i}.exi"));
            byte[] data = File.ReadAllBytes(Programs.Sample(1));
            data[^1] ^= 0x01; // a padding bit: test1 decodes, but re-encodes to other bytes
            File.WriteAllBytes(Path.Combine(root, "test1.exi"), data);

            // Only test1 differs from the real samples, so exactly one of the five fails and the
            // rest still pass.
            string output = Programs.RunText(Programs.Exact, work, "test-all-exact");

            Assert.Contains("Exact roundtrip test FAILED", output);
            Assert.Contains("=== Summary: 4/5 tests passed ===", output);
        }

        [Fact]
        public void DebugBitsPrintsTheBitLevelWalk()
        {
            // Every checked line is a fixed value from sample 4's bit walk, so any change to the
            // reader's bit positions shows up here.
            string output = Run("debug-bits", Programs.Sample(4));
            Assert.Contains("Total bytes: 69", output);
            Assert.Contains("EXI Header: 0x01", output);
            Assert.Contains("Event code 1 (1-bit): 1", output);
            Assert.Contains("Byte 9: 0x04", output);
        }

        [Fact]
        public void DecodeReqPrintsABareCurrentDemandReq()
        {
            // test1's CurrentDemandReq, from its DC_EVStatus event on, after the header byte 0x80
            string file = Path.Combine(Programs.NewTempDirectory(), "req.exi");
            // These bytes start at the event that decode-req expects, not at a whole V2G_Message.
            File.WriteAllBytes(file, Convert.FromHexString("801001C81061C412018818406130A0B4211841B0080420460F8000"));

            string output = Run("decode-req", file);

            Assert.Contains("Successfully decoded CurrentDemandReq", output);
            Assert.Contains("EVRESSSOC: 57%", output);
            // Here the unit is printed by name; the main program's analyze mode prints the same
            // value's unit as the number 3.
            Assert.Contains("EVTargetCurrent:\n  Multiplier: -1\n  Unit: A\n  Value: 1250", output);
            Assert.Contains("EVTargetVoltage:\n  Multiplier: -1\n  Unit: V\n  Value: 3980", output);
        }
    }
}
