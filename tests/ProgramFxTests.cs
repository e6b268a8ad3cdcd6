/*
 * Runs the .NET Framework build under Mono on a copy of sample 1 and checks that it reads the
 * V2GTP header, then writes the decoded XML and a re-encoded EXI file next to the input.
 */
using System.IO;
using Xunit;

namespace V2GDecoderNet.Tests
{
    /// <summary>
    /// V2GDecoderNetFx, the net48 program, run under Mono as the README says
    /// </summary>
    public class ProgramFxTests
    {
        [Fact]
        public void AnalyzesAFramedFileAndWritesItsXmlAndExi()
        {
            string dir = Programs.NewTempDirectory();
            // The program writes its outputs beside the input, so the sample is copied into a
            // temporary folder first.
            File.Copy(Programs.Sample(1), Path.Combine(dir, "test1.exi"));

            var (exitCode, stdout, _) = Programs.Run(Programs.Fx, dir, "test1.exi");
            string output = System.Text.Encoding.UTF8.GetString(stdout);

            Assert.Equal(0, exitCode);
            // The payload length of 38 matches the EXI body length, so the whole file after the
            // header is decoded.
            Assert.Contains("V2GTP Header detected:\n  Payload Type: 0x8001\n  Payload Length: 38 bytes\nEXI Body: 38 bytes", output);
            Assert.Contains("Hex dump: 80 98 02 11 55 8C", output);
            Assert.Contains("Created XML: test1.xml", output);
            Assert.Contains("Created EXI: test1_netfx.exi", output);
            Assert.Contains("<DataLength>46</DataLength>", File.ReadAllText(Path.Combine(dir, "test1.xml")));
            Assert.Equal(0x80, File.ReadAllBytes(Path.Combine(dir, "test1_netfx.exi"))[0]);
        }
    }
}
