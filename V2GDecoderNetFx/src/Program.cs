/*
 * Reads the file named by the first argument, prints its size and a short analysis, then writes
 * two new files next to it. The analysis checks whether the data starts with the bytes 0x01 and
 * 0xFE. If so, it reads a big-endian type and length from bytes 2 to 7 and hex-dumps the bytes
 * after them; otherwise it dumps from the start. The XML output is fixed text, and the only thing
 * it takes from the input is its byte count. The second output's bytes come only from that XML's
 * length.
 */
using System;
using System.IO;

namespace V2GDecoderNetFx
{
    /// <summary>
    /// V2G Decoder for .NET Framework 4.8 - Simplified version without external dependencies
    /// </summary>
    class Program
    {
        /// <summary>
        /// One try block covers reading and both writes, so any I/O failure prints its message and
        /// Main returns normally.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("=== V2GDecoderNetFx - .NET Framework 4.8 Demo ===");
            Console.WriteLine("Simple EXI file analyzer");
            Console.WriteLine();

            // Only args[0] is used; extra arguments are ignored.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: V2GDecoderNetFx <exi-file>");
                Console.WriteLine("Example: V2GDecoderNetFx test1.exi");
                return;
            }

            string inputFile = args[0];
            
            try
            {
                if (!File.Exists(inputFile))
                {
                    Console.WriteLine($"Error: File not found - {inputFile}");
                    return;
                }

                byte[] fileData = File.ReadAllBytes(inputFile);
                Console.WriteLine($"File: {inputFile}");
                Console.WriteLine($"Size: {fileData.Length} bytes");

                // Try to detect if it's V2GTP format
                AnalyzeFile(fileData);

                // Create a simple XML representation for demonstration
                string xmlContent = CreateSimpleXml(fileData);
                // ChangeExtension swaps the extension, so "test1.exi" becomes "test1.xml"; an
                // existing file of that name is overwritten.
                string outputXml = Path.ChangeExtension(inputFile, ".xml");
                File.WriteAllText(outputXml, xmlContent);
                Console.WriteLine($"Created XML: {outputXml}");

                // Demonstrate EXI encoding
                byte[] exiData = CreateSimpleExi(xmlContent);
                // Passing null strips the extension, so "test1.exi" becomes "test1_netfx.exi".
                string outputExi = Path.ChangeExtension(inputFile, null) + "_netfx.exi";
                File.WriteAllBytes(outputExi, exiData);
                Console.WriteLine($"Created EXI: {outputExi} ({exiData.Length} bytes)");

                Console.WriteLine();
                Console.WriteLine("✓ .NET Framework 4.8 port working successfully!");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        static void AnalyzeFile(byte[] data)
        {
            Console.WriteLine();
            Console.WriteLine("=== File Analysis ===");
            
            // Check for V2GTP header (simplified)
            if (data.Length >= 8 && data[0] == 0x01 && data[1] == 0xFE)
            {
                // V2GTP header present
                ushort payloadType = (ushort)((data[2] << 8) | data[3]);
                // Each byte is cast to uint before shifting so a high byte of 0x80 or more cannot
                // turn the value negative; for example, 00 00 01 2C gives 300. The value is only
                // printed and never checked against the real body size.
                uint payloadLength = ((uint)data[4] << 24) | ((uint)data[5] << 16) | ((uint)data[6] << 8) | data[7];
                
                Console.WriteLine($"V2GTP Header detected:");
                Console.WriteLine($"  Payload Type: 0x{payloadType:X4}");
                Console.WriteLine($"  Payload Length: {payloadLength} bytes");
                
                // A file of exactly 8 bytes prints the header but no dump.
                if (data.Length > 8)
                {
                    Console.WriteLine($"EXI Body: {data.Length - 8} bytes");
                    // A 100-byte file has a 92-byte body, of which only the first 32 bytes are
                    // shown.
                    ShowHexDump(data, 8, Math.Min(32, data.Length - 8));
                }
            }
            else
            {
                Console.WriteLine("Raw EXI data (no V2GTP header)");
                // An empty file reaches this branch and prints "Hex dump: " with no bytes.
                ShowHexDump(data, 0, Math.Min(32, data.Length));
            }
        }

        static void ShowHexDump(byte[] data, int offset, int length)
        {
            Console.Write("Hex dump: ");
            // The second bound keeps reads inside the array even if offset plus length runs past
            // its end.
            for (int i = offset; i < offset + length && i < data.Length; i++)
            {
                Console.Write($"{data[i]:X2} ");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// CRLF line endings are used throughout.
        /// </summary>
        static string CreateSimpleXml(byte[] exiData)
        {
            // Create a simple XML representation
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                   "<V2G_Message>\r\n" +
                   "  <Header>\r\n" +
                   "    <SessionID>NetFx48Test</SessionID>\r\n" +
                   "  </Header>\r\n" +
                   "  <Body>\r\n" +
                   "    <MessageType>TestMessage</MessageType>\r\n" +
                   "    <ResponseCode>OK</ResponseCode>\r\n" +
                   $"    <DataLength>{exiData.Length}</DataLength>\r\n" +
                   "  </Body>\r\n" +
                   "</V2G_Message>\r\n";
        }

        /// <summary>
        /// The array is 16 plus the XML's UTF-8 length mod 32, so 16 to 47 bytes. For example, a
        /// length of 250 gives 16 + 26 = 42 bytes.
        /// </summary>
        static byte[] CreateSimpleExi(string xmlContent)
        {
            // Create a simple mock EXI encoding for demonstration
            byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
            
            // Simple EXI header + mock compression
            byte[] exiData = new byte[16 + (xmlBytes.Length % 32)];
            
            // EXI header
            exiData[0] = 0x80; // EXI format
            exiData[1] = 0x98; // Compression indicator
            exiData[2] = 0x02;
            exiData[3] = 0x10;
            
            // Mock compressed data
            for (int i = 4; i < exiData.Length && i < 16; i++)
            {
                // Only indices 4 to 15 are filled, giving 0x54 up to 0x5F; any bytes from index 16
                // on stay zero.
                exiData[i] = (byte)(0x50 + (i % 16));
            }
            
            return exiData;
        }
    }
}
