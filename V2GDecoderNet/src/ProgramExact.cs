/*
 * Runs a console tool that decodes, encodes and round-trip tests EXI-encoded V2G messages, with
 * the operation chosen by the first command-line argument. Input files first pass through
 * ExtractEXIBody, which strips a leading V2GTP header when one is found. EXIDecoderExact then
 * turns the bytes into a V2GMessageExact. The round-trip path re-encodes that message and compares
 * the result byte for byte with the extracted body, while MessageToXml renders only a
 * CurrentDemandReq or CurrentDemandRes body, picked by their _isUsed flags. The debug-bits and
 * decode-req commands instead feed the raw file straight into a BitInputStreamExact, and
 * exceptions surface in Main's catch except where a method catches its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using V2GDecoderNet.EXI;
using V2GDecoderNet.V2G;

namespace V2GDecoderNet
{
    class ProgramExact
    {
        /// <summary>
        /// Dispatches on args[0]. Commands that need a file check args.Length first and print usage
        /// rather than index past the array. Any exception a command lets escape ends here.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("=== V2GDecoderNet - Exact EXI Codec ===");
            Console.WriteLine("Byte-compatible C# port of OpenV2G EXI implementation");
            Console.WriteLine();

            if (args.Length < 1)
            {
                ShowUsage();
                return;
            }

            try
            {
                // Lowercasing makes command names case-insensitive, so DECODE-EXACT reaches the
                // decode-exact case.
                string command = args[0].ToLower();
                
                switch (command)
                {
                    case "decode-exact":
                        if (args.Length < 2)
                        {
                            Console.WriteLine("Error: Input file required for decode-exact command");
                            ShowUsage();
                            return;
                        }
                        // A third argument, when present, overrides the output name; otherwise
                        // null lets DecodeFileExact derive one from the input path.
                        DecodeFileExact(args[1], args.Length > 2 ? args[2] : null);
                        break;

                    case "encode-exact":
                        if (args.Length < 2)
                        {
                            Console.WriteLine("Error: Input file required for encode-exact command");
                            ShowUsage();
                            return;
                        }
                        EncodeFileExact(args[1], args.Length > 2 ? args[2] : null);
                        break;

                    case "test-exact":
                        // The default path is resolved against the process working directory, not
                        // the executable's folder.
                        string testFile = args.Length > 1 ? args[1] : "../../test1.exi";
                        RunExactRoundtripTest(testFile);
                        break;

                    case "test-all-exact":
                        TestAllFilesExact();
                        break;

                    case "debug-bits":
                        if (args.Length < 2)
                        {
                            Console.WriteLine("Error: debug-bits requires input file");
                            ShowUsage();
                            return;
                        }
                        DebugBitLevel(args[1]);
                        break;

                    case "decode-req":
                        if (args.Length < 2)
                        {
                            Console.WriteLine("Error: decode-req requires input file");
                            ShowUsage();
                            return;
                        }
                        DecodeCurrentDemandReqDirect(args[1]);
                        break;

                    default:
                        Console.WriteLine($"Error: Unknown command '{command}'");
                        ShowUsage();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
                // Only EXI codec failures carry an error code; others, such as the
                // FileNotFoundException from a missing input, print just message and stack trace.
                if (ex is EXIExceptionExact exiEx)
                {
                    Console.WriteLine($"EXI Error Code: {exiEx.ErrorCode}");
                    Console.WriteLine($"EXI Error: {EXIExceptionExact.GetErrorMessage(exiEx.ErrorCode)}");
                }
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        static void ShowUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  V2GDecoderNet decode-exact <input.exi> [output.xml]");
            Console.WriteLine("  V2GDecoderNet encode-exact <test-params> [output.exi]");  
            Console.WriteLine("  V2GDecoderNet test-exact [input.exi]");
            Console.WriteLine("  V2GDecoderNet test-all-exact");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine("  V2GDecoderNet decode-exact test1.exi test1_exact.xml");
            Console.WriteLine("  V2GDecoderNet test-exact test1.exi");
            Console.WriteLine("  V2GDecoderNet test-all-exact");
        }

        /// <summary>
        /// Reads the whole file, strips any transport header, decodes the message and writes its
        /// XML rendering; a missing input throws FileNotFoundException, which Main reports.
        /// </summary>
        static void DecodeFileExact(string inputFile, string outputFile = null)
        {
            Console.WriteLine($"Exact decoding: {inputFile}");
            
            if (!File.Exists(inputFile))
            {
                throw new FileNotFoundException($"Input file not found: {inputFile}");
            }

            // Read input file
            byte[] inputData = File.ReadAllBytes(inputFile);
            Console.WriteLine($"Read {inputData.Length} bytes from {inputFile}");

            // Skip V2GTP header if present
            byte[] exiData = ExtractEXIBody(inputData);
            // ExtractEXIBody returns the same array when neither of its scans matches, so a length
            // change shows that leading bytes were trimmed.
            if (exiData.Length != inputData.Length)
            {
                Console.WriteLine($"Extracted EXI body: {exiData.Length} bytes (V2GTP header removed)");
            }

            // Exact decode
            var v2gMessage = EXIDecoderExact.DecodeV2GMessage(exiData);
            
            // Convert to XML
            string xml = MessageToXml(v2gMessage);
            
            // Write output
            if (outputFile == null)
                outputFile = Path.ChangeExtension(inputFile, "_exact.xml");
                
            // With the default name, Path.ChangeExtension adds a period before an extension that
            // lacks one, so test1.exi becomes test1._exact.xml; WriteAllText replaces any existing
            // file of that name.
            File.WriteAllText(outputFile, xml);
            Console.WriteLine($"XML written to: {outputFile}");
            Console.WriteLine($"XML size: {xml.Length} characters");
        }

        /// <summary>
        /// The testParams argument is only echoed; the bytes written are the built test message,
        /// encoded as a CurrentDemandRes body.
        /// </summary>
        static void EncodeFileExact(string testParams, string outputFile = null)
        {
            Console.WriteLine($"Exact encoding with test parameters: {testParams}");
            
            // Create test message
            var testMessage = CreateTestMessage();
            
            // Exact encode
            var message = new V2GMessageExact();
            // The _isUsed flag marks which body member holds the message; MessageToXml reads the
            // same flags to choose what to render.
            message.Body.CurrentDemandRes = testMessage;
            message.Body.CurrentDemandRes_isUsed = true;
            byte[] exiData = EXI.EXIEncoderExact.EncodeV2GMessage(message);
            
            // Write output
            if (outputFile == null)
                outputFile = "test_exact_output.exi";
                
            File.WriteAllBytes(outputFile, exiData);
            Console.WriteLine($"EXI written to: {outputFile}");
            Console.WriteLine($"EXI size: {exiData.Length} bytes");
            
            // Show hex dump
            Console.WriteLine("Hex dump:");
            // Math.Min caps the dump at 64 bytes, at most four rows of 16, and keeps it within
            // shorter output.
            ShowHexDump(exiData, 0, Math.Min(64, exiData.Length));
        }

        /// <summary>
        /// Returns true only when re-encoding the decoded message reproduces the extracted EXI body
        /// byte for byte. The comparison excludes any stripped V2GTP header, so a framed file can
        /// still pass. TestAllFilesExact counts passes from this return value.
        /// </summary>
        static bool RunExactRoundtripTest(string inputFile)
        {
            Console.WriteLine($"Running exact roundtrip test on: {inputFile}");
            
            if (!File.Exists(inputFile))
            {
                throw new FileNotFoundException($"Input file not found: {inputFile}");
            }

            // Read original file
            byte[] originalData = File.ReadAllBytes(inputFile);
            Console.WriteLine($"Original EXI size: {originalData.Length} bytes");

            // Extract EXI body
            byte[] exiData = ExtractEXIBody(originalData);
            Console.WriteLine($"EXI body size: {exiData.Length} bytes");

            // Decode then encode
            var decodedMessage = EXIDecoderExact.DecodeV2GMessage(exiData);
            Console.WriteLine("Decoded EXI to message structure");

            byte[] encodedData = EXI.EXIEncoderExact.EncodeV2GMessage(decodedMessage);
            Console.WriteLine($"Encoded message to EXI: {encodedData.Length} bytes");

            // Compare
            bool identical = exiData.SequenceEqual(encodedData);
            
            Console.WriteLine();
            Console.WriteLine("=== Exact Roundtrip Test Results ===");
            Console.WriteLine($"Original EXI body: {exiData.Length} bytes");
            Console.WriteLine($"New EXI:           {encodedData.Length} bytes");
            Console.WriteLine($"Files identical:   {(identical ? "YES ✓" : "NO ✗")}");
            
            // On a mismatch both byte arrays are saved beside the input for outside comparison;
            // each write replaces an existing file.
            if (!identical)
            {
                Console.WriteLine();
                Console.WriteLine("Differences found:");
                ShowDifferences(exiData, encodedData);
                
                // Save debug files
                string originalPath = Path.ChangeExtension(inputFile, "_original_body.exi");
                // For test1.exi, ChangeExtension yields test1._new_exact.exi here and
                // test1._original_body.exi above.
                string newPath = Path.ChangeExtension(inputFile, "_new_exact.exi");
                
                File.WriteAllBytes(originalPath, exiData);
                File.WriteAllBytes(newPath, encodedData);
                
                Console.WriteLine($"Saved original body to: {originalPath}");
                Console.WriteLine($"Saved new EXI to: {newPath}");
            }
            
            Console.WriteLine();
            Console.WriteLine(identical ? "✓ Exact roundtrip test PASSED" : "✗ Exact roundtrip test FAILED");
            return identical;
        }

        /// <summary>
        /// Runs the round-trip test on five fixed names under ../../, resolved against the working
        /// directory. Missing files are skipped, and an exception from one file is caught so the
        /// remaining files still run.
        /// </summary>
        static void TestAllFilesExact()
        {
            Console.WriteLine("Testing all EXI files with exact codec:");
            
            // The summary divides by the length of this array, not by the files found, so three
            // present files with two identical ones print 2/5.
            string[] testFiles = { "test1.exi", "test2.exi", "test3.exi", "test4.exi", "test5.exi" };
            int passed = 0;
            
            foreach (string testFile in testFiles)
            {
                string fullPath = Path.Combine("../../", testFile);
                
                if (File.Exists(fullPath))
                {
                    Console.WriteLine($"\n--- Testing {testFile} ---");
                    try
                    {
                        // A file counts as passed only when the re-encoded bytes are identical.
                        if (RunExactRoundtripTest(fullPath))
                            passed++;
                    }
                    catch (Exception ex)
                    {
                        // Since existence was just checked, exceptions reaching here normally come
                        // from decoding or encoding.
                        Console.WriteLine($"FAILED: {ex.Message}");
                    }
                }
                else
                {
                    Console.WriteLine($"Skipping {testFile} - file not found");
                }
            }
            
            Console.WriteLine($"\n=== Summary: {passed}/{testFiles.Length} tests passed ===");
        }

        // Helper methods
        static CurrentDemandResType CreateTestMessage()
        {
            // Builds the fixed CurrentDemandRes that encode-exact writes; among its optional parts
            // only EVSEIsolationStatus is marked used here, and EVSEID is the one-character string
            // Z.
            return new CurrentDemandResType
            {
                ResponseCode = ResponseCodeType.OK,
                DC_EVSEStatus = new DC_EVSEStatusType
                {
                    NotificationMaxDelay = 0,
                    EVSENotification = EVSENotificationType.None,
                    EVSEIsolationStatus = IsolationLevelType.Valid,
                    EVSEIsolationStatus_isUsed = true,
                    EVSEStatusCode = DC_EVSEStatusCodeType.EVSE_Ready
                },
                EVSEPresentVoltage = new PhysicalValueType(0, UnitSymbolType.V, 450),
                EVSEPresentCurrent = new PhysicalValueType(0, UnitSymbolType.A, 5),
                EVSECurrentLimitAchieved = false,
                EVSEVoltageLimitAchieved = false,
                EVSEPowerLimitAchieved = false,
                EVSEID = "Z",
                SAScheduleTupleID = 1
            };
        }

        /// <summary>
        /// Hand-builds XML for whichever body flag is set, checking CurrentDemandReq first, so a
        /// message with both flags set renders as a request. Fields are interpolated through their
        /// default ToString, so enum fields print as ToString gives them.
        /// </summary>
        static string MessageToXml(V2GMessageExact v2gMessage)
        {
            if (v2gMessage.Body.CurrentDemandReq_isUsed)
            {
                var req = v2gMessage.Body.CurrentDemandReq;
                return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CurrentDemandReq>
  <DC_EVStatus>
    <EVReady>{req.DC_EVStatus.EVReady}</EVReady>
    <EVErrorCode>{req.DC_EVStatus.EVErrorCode}</EVErrorCode>
    <EVRESSSOC>{req.DC_EVStatus.EVRESSSOC}</EVRESSSOC>
  </DC_EVStatus>
  <EVTargetCurrent>
    <Multiplier>{req.EVTargetCurrent.Multiplier}</Multiplier>
    <Unit>{req.EVTargetCurrent.Unit}</Unit>
    <Value>{req.EVTargetCurrent.Value}</Value>
  </EVTargetCurrent>
  <EVTargetVoltage>
    <Multiplier>{req.EVTargetVoltage.Multiplier}</Multiplier>
    <Unit>{req.EVTargetVoltage.Unit}</Unit>
    <Value>{req.EVTargetVoltage.Value}</Value>
  </EVTargetVoltage>
</CurrentDemandReq>";
            }
            else if (v2gMessage.Body.CurrentDemandRes_isUsed)
            {
                var res = v2gMessage.Body.CurrentDemandRes;
                // The response rendering holds only ResponseCode, three DC_EVSEStatus fields,
                // EVSEID and SAScheduleTupleID; present values, limit flags and isolation status
                // are not written.
                return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CurrentDemandRes>
  <ResponseCode>{res.ResponseCode}</ResponseCode>
  <DC_EVSEStatus>
    <NotificationMaxDelay>{res.DC_EVSEStatus.NotificationMaxDelay}</NotificationMaxDelay>
    <EVSENotification>{res.DC_EVSEStatus.EVSENotification}</EVSENotification>
    <EVSEStatusCode>{res.DC_EVSEStatus.EVSEStatusCode}</EVSEStatusCode>
  </DC_EVSEStatus>
  <EVSEID>{res.EVSEID}</EVSEID>
  <SAScheduleTupleID>{res.SAScheduleTupleID}</SAScheduleTupleID>
</CurrentDemandRes>";
            }
            else
            {
                // Any other body yields a placeholder document rather than an exception, so
                // decode-exact still writes a file.
                return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Unknown>Message type not recognized</Unknown>";
            }
        }

        /// <summary>
        /// Returns the EXI payload of a possibly V2GTP-framed buffer using two scans: first for an
        /// 8-byte header at any offset, then for a two-byte EXI start pattern. Inputs shorter than
        /// 8 bytes come back unchanged, and null becomes an empty array. The header's four
        /// payload-length bytes are skipped without being read, so the body always runs to the end
        /// of the buffer.
        /// </summary>
        static byte[] ExtractEXIBody(byte[] inputData)
        {
            // Check if input has V2GTP header
            if (inputData == null || inputData.Length < 8)
                return inputData ?? new byte[0];
                
            // Look for EXI pattern (usually starts after 8-byte V2GTP header)
            for (int i = 0; i <= inputData.Length - 8; i++)
            {
                // A header match needs the version byte followed by its inverse and one of two
                // payload types; the loop bound i <= Length - 8 keeps all eight header bytes
                // inside the array.
                if (inputData[i] == V2GProtocol.V2G_PROTOCOL_VERSION && inputData[i + 1] == V2GProtocol.V2G_INV_PROTOCOL_VERSION)
                {
                    // The payload type is big-endian: the byte at i+2 is the high half and the
                    // byte at i+3 the low half.
                    ushort payload = (ushort)((inputData[i + 2] << 8) | inputData[i + 3]);
                    if (payload == V2GProtocol.V2G_PAYLOAD_ISO_DIN_SAP || payload == V2GProtocol.V2G_PAYLOAD_ISO2)
                    {
                        // The body starts right after the eight header bytes, and anything before
                        // offset i is dropped too; for a header at offset 0 in a 30-byte file,
                        // headerLength is 8 and the body is 22 bytes.
                        int headerLength = i + 8;
                        byte[] exiBody = new byte[inputData.Length - headerLength];
                        Array.Copy(inputData, headerLength, exiBody, 0, exiBody.Length);
                        return exiBody;
                    }
                }
            }

            // Look for V2GTP marker in different format
            for (int i = 0; i <= inputData.Length - 2; i++)
            {
                // Same big-endian pairing, compared with the EXI start pattern; this scan runs
                // only when no full header matched.
                ushort marker = (ushort)((inputData[i] << 8) | inputData[i + 1]);
                if (marker == V2GProtocol.EXI_START_PATTERN)
                {
                    // Unlike the header case, the marker bytes themselves stay at the start of the
                    // returned body.
                    byte[] exiBody = new byte[inputData.Length - i];
                    Array.Copy(inputData, i, exiBody, 0, exiBody.Length);
                    return exiBody;
                }
            }

            // Unframed input falls through as the same array instance, which is what the length
            // check in DecodeFileExact relies on.
            return inputData; // Assume no header
        }

        /// <summary>
        /// Lists the first ten differing offsets within the shared length, in hex, then a count of
        /// the rest. Bytes past the shorter array are not counted as differences; they show only in
        /// the size line, where 40 original bytes against 42 new ones prints 2.
        /// </summary>
        static void ShowDifferences(byte[] original, byte[] newData)
        {
            int minLen = Math.Min(original.Length, newData.Length);
            int differences = 0;
            
            for (int i = 0; i < minLen; i++)
            {
                if (original[i] != newData[i])
                {
                    differences++;
                    if (differences <= 10)
                    {
                        Console.WriteLine($"  Offset {i:X4}: {original[i]:X2} -> {newData[i]:X2}");
                    }
                }
            }
            
            if (differences > 10)
            {
                Console.WriteLine($"  ... and {differences - 10} more differences");
            }
            
            if (original.Length != newData.Length)
            {
                Console.WriteLine($"  Size difference: {newData.Length - original.Length} bytes");
            }
        }

        /// <summary>
        /// Prints rows of up to 16 bytes, each labelled with its absolute index in four hex digits;
        /// both loops stop at offset + length or the end of data, whichever comes first.
        /// </summary>
        static void ShowHexDump(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length && i < data.Length; i += 16)
            {
                Console.Write($"{i:X4}: ");
                
                for (int j = 0; j < 16 && i + j < data.Length && i + j < offset + length; j++)
                {
                    Console.Write($"{data[i + j]:X2} ");
                }
                
                Console.WriteLine();
            }
        }
        
        /// <summary>
        /// Reads the file without ExtractEXIBody, so any transport header is read as if it were
        /// EXI. After an 8-bit header read it takes 1-bit event codes and a 5-bit ResponseCode
        /// along the zero-then-zero path only, then up to ten further 8-bit reads that stop once
        /// IsEndOfStream reports true.
        /// </summary>
        static void DebugBitLevel(string exiFilePath)
        {
            byte[] exiData = File.ReadAllBytes(exiFilePath);
            var testStream = new BitInputStreamExact(exiData);
            
            Console.WriteLine("=== Exact Bit-Level Analysis ===");
            Console.WriteLine($"Total bytes: {exiData.Length}");
            Console.WriteLine($"Hex: {BitConverter.ToString(exiData)}");
            
            // Read EXI header
            int exiHeader = testStream.ReadNBitUnsignedInteger(8);
            Console.WriteLine($"EXI Header: 0x{exiHeader:X2} at position {testStream.Position}, bit {testStream.BitPosition}");
            
            // Check grammar state 317 for ResponseCode
            Console.WriteLine($"\n--- Grammar State 317: ResponseCode ---");
            Console.WriteLine($"Position: {testStream.Position}, bit: {testStream.BitPosition}");
            
            // Test event code reads
            uint event1 = (uint)testStream.ReadNBitUnsignedInteger(1);
            Console.WriteLine($"Event code 1 (1-bit): {event1} at pos {testStream.Position}, bit {testStream.BitPosition}");
            
            // Each nested read happens only when the previous bit was 0, so which lines print
            // depends on the data.
            if (event1 == 0)
            {
                uint event2 = (uint)testStream.ReadNBitUnsignedInteger(1);
                Console.WriteLine($"Event code 2 (1-bit): {event2} at pos {testStream.Position}, bit {testStream.BitPosition}");
                
                if (event2 == 0) // This is SE event (element start)
                {
                    int responseCode = testStream.ReadNBitUnsignedInteger(5);
                    Console.WriteLine($"ResponseCode (5-bit): {responseCode} at pos {testStream.Position}, bit {testStream.BitPosition}");
                    
                    // Try next event
                    uint event3 = (uint)testStream.ReadNBitUnsignedInteger(1);
                    Console.WriteLine($"Event code 3 (1-bit): {event3} at pos {testStream.Position}, bit {testStream.BitPosition}");
                }
            }
            
            // Continue reading to see what else is there
            Console.WriteLine($"\nContinuing to read more data to find alignment...");
            for (int i = 0; i < 10 && !testStream.IsEndOfStream; i++)
            {
                // These 8-bit reads continue from wherever the earlier bit reads left the stream,
                // so they need not line up with the file's byte boundaries.
                int b = testStream.ReadNBitUnsignedInteger(8);
                Console.WriteLine($"Byte {i}: 0x{b:X2} at pos {testStream.Position}, bit {testStream.BitPosition}");
            }
        }
        
        /// <summary>
        /// Tests the request decoder on its own: one 8-bit read consumes the header byte, then the
        /// same stream goes to DecodeCurrentDemandReq. Decoding errors are caught here, so Main
        /// never prints an EXI error code for them, while a missing file still throws from
        /// ReadAllBytes into Main.
        /// </summary>
        static void DecodeCurrentDemandReqDirect(string exiFilePath)
        {
            Console.WriteLine("=== Direct CurrentDemandReq Decoding Test ===");
            
            byte[] exiData = File.ReadAllBytes(exiFilePath);
            Console.WriteLine($"Input file: {exiFilePath}, size: {exiData.Length} bytes");
            Console.WriteLine($"Hex: {BitConverter.ToString(exiData)}");
            
            var inputStream = new BitInputStreamExact(exiData);
            
            // Read EXI Header
            int exiHeader = inputStream.ReadNBitUnsignedInteger(8);
            Console.WriteLine($"EXI Header: 0x{exiHeader:X2}");
            
            // Decode CurrentDemandReq directly
            try
            {
                // The stream is shared, so request decoding begins exactly where the 8-bit header
                // read left it.
                var result = EXIDecoderExact.DecodeCurrentDemandReq(inputStream);
                
                Console.WriteLine("\n=== Successfully decoded CurrentDemandReq ===");
                Console.WriteLine($"DC_EVStatus:");
                Console.WriteLine($"  EVReady: {result.DC_EVStatus.EVReady}");
                Console.WriteLine($"  EVErrorCode: {result.DC_EVStatus.EVErrorCode}");
                // The percent sign is added only in this printout; MessageToXml writes EVRESSSOC
                // as the bare value.
                Console.WriteLine($"  EVRESSSOC: {result.DC_EVStatus.EVRESSSOC}%");
                Console.WriteLine($"EVTargetCurrent:");
                Console.WriteLine($"  Multiplier: {result.EVTargetCurrent.Multiplier}");
                Console.WriteLine($"  Unit: {result.EVTargetCurrent.Unit}");
                Console.WriteLine($"  Value: {result.EVTargetCurrent.Value}");
                Console.WriteLine($"EVTargetVoltage:");
                Console.WriteLine($"  Multiplier: {result.EVTargetVoltage.Multiplier}");
                Console.WriteLine($"  Unit: {result.EVTargetVoltage.Unit}");
                Console.WriteLine($"  Value: {result.EVTargetVoltage.Value}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nDecoding failed: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }
    }
}
