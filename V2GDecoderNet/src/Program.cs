/*
 * Runs a command-line tool that either converts an XML file to EXI or decodes and analyzes an EXI
 * file, with the conversion itself delegated to V2GMessageProcessor. Main picks a mode from the
 * arguments, checks that the file exists, and then dispatches. Encode mode reads UTF-8 text and
 * writes the encoded bytes. Decode and analyze mode reads raw bytes, optionally prints a hex
 * preview and structure report, and strips a V2G Transfer Protocol header when one is recognized.
 * It then decodes the remaining body. Every path returns 0 on success and -1 on any failure, with
 * errors written to stderr.
 */
using System;
using System.IO;

namespace V2GDecoderNet
{
    class Program
    {
        private const int BUFFER_SIZE = 4096;
        private const ushort ETH_TYPE_IPV6 = 0x86DD;
        private const byte IPV6_NEXT_HEADER_TCP = 6;
        private const ushort TCP_V2G_PORT = 15118;
        /// <summary>
        /// The version byte and its bitwise inverse (0x01 and 0xFE) must appear as the first two
        /// bytes for data to be treated as having a V2G Transfer Protocol header.
        /// </summary>
        private const byte V2G_PROTOCOL_VERSION = 0x01;
        private const byte V2G_INV_PROTOCOL_VERSION = 0xFE;
        private const ushort V2G_PAYLOAD_ISO_DIN_SAP = 0x8001;
        private const ushort V2G_PAYLOAD_ISO2 = 0x8002;
        /// <summary>
        /// Compared as a big-endian 16-bit value, so the bytes 0x80 followed by 0x98 match.
        /// </summary>
        private const ushort EXI_START_PATTERN = 0x8098;

        /// <summary>
        /// Only exactly one argument (analyze mode) or exactly two with a leading "-decode" or
        /// "-encode" are accepted. A lone "-decode" is therefore taken as a filename, and any other
        /// shape prints usage and returns -1.
        /// </summary>
        static int Main(string[] args)
        {
            bool isDecodeMode = false;
            bool isEncodeMode = false;
            string? filename = null;

            // Parse arguments
            if (args.Length == 1)
            {
                filename = args[0];
            }
            else if (args.Length == 2 && args[0] == "-decode")
            {
                isDecodeMode = true;
                filename = args[1];
            }
            else if (args.Length == 2 && args[0] == "-encode")
            {
                isEncodeMode = true;
                filename = args[1];
            }
            else
            {
                // The first element of GetCommandLineArgs is the program's own path, so the usage
                // line shows how the tool was invoked.
                Console.Error.WriteLine($"Usage: {Environment.GetCommandLineArgs()[0]} [-decode|-encode] input_file");
                Console.Error.WriteLine("Enhanced EXI viewer with XML conversion capabilities");
                Console.Error.WriteLine("  -decode      Convert EXI to Wireshark-style XML format");
                Console.Error.WriteLine("  -encode      Convert XML to EXI format");
                Console.Error.WriteLine("  (default)    Analyze EXI with detailed output");
                return -1;
            }

            if (!File.Exists(filename))
            {
                Console.Error.WriteLine($"Error reading file: {filename}");
                return -1;
            }

            // Both handlers catch their own exceptions, so this outer catch only sees failures
            // raised while dispatching.
            try
            {
                if (isEncodeMode)
                {
                    return HandleEncodeMode(filename);
                }
                else
                {
                    return HandleDecodeOrAnalyzeMode(filename, isDecodeMode);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error processing file: {ex.Message}");
                return -1;
            }
        }

        private static int HandleEncodeMode(string filename)
        {
            try
            {
                // Read XML file
                string xmlContent = File.ReadAllText(filename, System.Text.Encoding.UTF8);
                
                // Convert XML to EXI
                byte[]? exiData = V2GMessageProcessor.EncodeXmlToExi(xmlContent);
                
                // A null result and an empty array are both treated as an encoding failure.
                if (exiData == null || exiData.Length == 0)
                {
                    Console.Error.WriteLine("Error encoding XML to EXI");
                    return -1;
                }
                
                // Output EXI data
                // Binary bytes are written only when stdout is redirected, so "-encode file >
                // out.exi" gives raw EXI while a terminal gets uppercase hex with no separators,
                // for example bytes 0x80 0x98 print as "8098".
                if (Console.IsOutputRedirected)
                {
                    // Output as binary when redirected to file
                    var stdout = Console.OpenStandardOutput();
                    // Writing to the raw stdout stream skips Console's text encoding, so every EXI
                    // byte reaches the redirected file unchanged.
                    stdout.Write(exiData, 0, exiData.Length);
                    stdout.Flush();
                }
                else
                {
                    // Output as hex string for console viewing
                    foreach (byte b in exiData)
                    {
                        Console.Write($"{b:X2}");
                    }
                    Console.WriteLine();
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error encoding to EXI: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// When xmlMode is true, nothing but the decoded XML goes to stdout, so redirecting the
        /// output yields a file containing only XML; the preview and analysis text appear only when
        /// it is false.
        /// </summary>
        private static int HandleDecodeOrAnalyzeMode(string filename, bool xmlMode)
        {
            try
            {
                // Read entire file
                byte[] inputData = File.ReadAllBytes(filename);

                // Show basic analysis only in non-XML mode
                if (!xmlMode)
                {
                    Console.WriteLine($"File: {filename} ({inputData.Length} bytes)");
                    Console.Write("Raw hex data: ");
                    // The preview is capped at 32 bytes; for example, a 40-byte file shows its
                    // first 32 bytes followed by "...".
                    int hexLimit = Math.Min(inputData.Length, 32);
                    for (int i = 0; i < hexLimit; i++)
                    {
                        Console.Write($"{inputData[i]:X2} ");
                    }
                    if (inputData.Length > 32) Console.Write("...");
                    // The embedded newline plus WriteLine's own newline leave a blank line before
                    // the analysis.
                    Console.WriteLine("\n");

                    // Analyze data structure
                    AnalyzeDataStructure(inputData);
                }

                // Extract EXI body from V2G Transfer Protocol
                byte[] exiBody = ExtractExiBody(inputData);
                // ExtractExiBody returns the input array itself when no header is stripped, so a
                // length difference is how this method detects that a header was removed.
                if (exiBody.Length != inputData.Length && !xmlMode)
                {
                    Console.WriteLine($"\n=== V2G Transfer Protocol Analysis ===");
                    Console.WriteLine($"Original size: {inputData.Length} bytes");
                    Console.WriteLine($"EXI body size: {exiBody.Length} bytes");
                    // This difference counts the 8 header bytes plus any bytes after the declared
                    // payload; for example, a 30-byte file declaring a 20-byte payload reports 10.
                    Console.WriteLine($"Stripped V2GTP header: {inputData.Length - exiBody.Length} bytes");
                }

                // Parse using V2GMessageProcessor
                DecodeResult result = V2GMessageProcessor.DecodeExiMessage(exiBody);

                // Success decides which DecodeResult properties are read: the outputs on success,
                // ErrorMessage otherwise.
                if (result.Success)
                {
                    if (xmlMode)
                    {
                        // Output only XML for clean validation (redirect to file)
                        Console.WriteLine(result.XmlOutput);
                    }
                    else
                    {
                        // Output analysis and XML for human review
                        Console.WriteLine(result.AnalysisOutput);
                        Console.WriteLine(result.XmlOutput);
                    }
                    return 0;
                }
                else
                {
                    Console.Error.WriteLine($"Error decoding EXI: {result.ErrorMessage}");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error processing file: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Prints diagnostics only; nothing it finds changes how ExtractExiBody or the decoder
        /// treat the data.
        /// </summary>
        private static void AnalyzeDataStructure(byte[] buffer)
        {
            Console.WriteLine($"=== Data Structure Analysis ===");
            Console.WriteLine($"Total size: {buffer.Length} bytes");

            // Check for common patterns
            if (buffer.Length >= 4)
            {
                // Assembles the first four bytes big-endian, so 01 FE 80 01 prints as 0x01FE8001.
                uint pattern = ((uint)buffer[0] << 24) | ((uint)buffer[1] << 16) | 
                              ((uint)buffer[2] << 8) | buffer[3];
                Console.WriteLine($"First 4 bytes: 0x{pattern:X8}");
            }

            // Look for EXI start pattern (0x8098)
            for (int i = 0; i <= buffer.Length - 2; i++)
            {
                // Every offset is scanned, and the break reports only the first match. The payload
                // size counts bytes from that offset to the end of the buffer, including anything
                // after the EXI data.
                ushort word = (ushort)((buffer[i] << 8) | buffer[i + 1]);
                if (word == EXI_START_PATTERN)
                {
                    Console.WriteLine($"EXI start pattern (0x{EXI_START_PATTERN:X4}) found at offset: {i}");
                    Console.WriteLine($"EXI payload size: {buffer.Length - i} bytes");
                    break;
                }
            }

            // Check for V2G Transfer Protocol
            if (buffer.Length >= 8 && buffer[0] == V2G_PROTOCOL_VERSION && buffer[1] == V2G_INV_PROTOCOL_VERSION)
            {
                // This test requires only the 8-byte length and the version pair, not a known
                // payload type, so this label can appear even when ExtractExiBody leaves the data
                // unchanged.
                Console.WriteLine("Protocol: V2G Transfer Protocol detected");
            }
            else if (buffer.Length >= 2 && ((buffer[0] << 8) | buffer[1]) == EXI_START_PATTERN)
            {
                Console.WriteLine("Protocol: Direct EXI format");
            }
            else
            {
                Console.WriteLine("Protocol: Unknown or Direct EXI");
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Reads a big-endian header: bytes 0 to 1 hold the version pair, bytes 2 to 3 the payload
        /// type, and bytes 4 to 7 the payload length. For example, 01 FE 80 01 00 00 00 0A followed
        /// by 12 bytes yields a 10-byte body, and the 2 trailing bytes are dropped. In every other
        /// case the input array is returned as is.
        /// </summary>
        private static byte[] ExtractExiBody(byte[] inputData)
        {
            // Input shorter than a full header cannot carry one, so it is passed through whole.
            if (inputData.Length < 8)
            {
                return inputData;
            }

            // Check for V2G Transfer Protocol header
            if (inputData[0] == V2G_PROTOCOL_VERSION && inputData[1] == V2G_INV_PROTOCOL_VERSION)
            {
                ushort payloadType = (ushort)((inputData[2] << 8) | inputData[3]);
                uint payloadLength = ((uint)inputData[4] << 24) | ((uint)inputData[5] << 16) | 
                                    ((uint)inputData[6] << 8) | inputData[7];

                // Other payload types are passed through with their header still attached.
                if (payloadType == V2G_PAYLOAD_ISO_DIN_SAP || payloadType == V2G_PAYLOAD_ISO2)
                {
                    // 8 + payloadLength is computed as long, so a declared length near
                    // uint.MaxValue cannot wrap past this check into the (int) casts below.
                    if (8L + payloadLength <= inputData.Length)
                    {
                        // The body is copied into a new array, so inputData is left untouched for
                        // the caller's length comparison.
                        byte[] exiBody = new byte[(int)payloadLength];
                        Array.Copy(inputData, 8, exiBody, 0, (int)payloadLength);
                        return exiBody;
                    }
                }
            }

            return inputData;
        }
    }

    // What V2GMessageProcessor.DecodeExiMessage returns
    public class DecodeResult
    {
        /// <summary>
        /// Tells Program which of the other properties to read.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Printed alone in decode mode and after AnalysisOutput in analyze mode.
        /// </summary>
        public string? XmlOutput { get; set; }
        public string? AnalysisOutput { get; set; }
        /// <summary>
        /// Written to stderr by Program when Success is false.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
