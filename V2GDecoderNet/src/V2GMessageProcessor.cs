/*
 * Translates between EXI-encoded V2G messages and ISO 15118-2 XML text in both directions.
 * DecodeExiMessage has EXIDecoderExact build a V2GMessageExact, renders it as XML with
 * GenerateIso1Xml and its Write helpers, then parses that XML back into a plain-text report,
 * returning every outcome inside a DecodeResult. EncodeXmlToExi parses XML into a V2GMessageExact
 * through the Parse helpers and hands it to EXIEncoderExact, throwing on failure. Only
 * CurrentDemandReq and CurrentDemandRes bodies are handled, and writers and readers meet only
 * through element names and four namespace URIs, so both sides must change together.
 */
using System;
using System.Security;
using System.Text;
using System.Xml.Linq;
using V2GDecoderNet.V2G;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet
{
    public static class V2GMessageProcessor
    {
        /// <summary>
        /// Reports every outcome through DecodeResult instead of throwing: a null message from the
        /// decoder gives Success false with a fixed message, and any exception thrown while
        /// decoding or building the XML is caught and its message stored in ErrorMessage.
        /// </summary>
        public static DecodeResult DecodeExiMessage(byte[] exiData)
        {
            try
            {
                // Decode using the exact structure
                var exactMessage = EXIDecoderExact.DecodeV2GMessage(exiData);
                // Any non-null message counts as success, even one whose body holds neither a
                // request nor a response; the XML then carries an empty Body element.
                if (exactMessage != null)
                {
                    // The XML is built first because the analysis reads the message back out of
                    // this text rather than from the decoded object.
                    var exactXml = GenerateIso1Xml(exactMessage);
                    // GenerateAnalysisOutput catches its own XML errors, so a report problem adds
                    // a line to AnalysisOutput but does not turn this result into a failure.
                    return new DecodeResult
                    {
                        Success = true,
                        XmlOutput = exactXml,
                        AnalysisOutput = GenerateAnalysisOutput(exiData, "ISO1", exactXml)
                    };
                }

                // Reached only when the decoder returns null without throwing.
                return new DecodeResult
                {
                    Success = false,
                    ErrorMessage = "Unable to decode EXI data"
                };
            }
            catch (Exception ex)
            {
                // Only ex.Message survives; the exception type, stack trace and any inner
                // exception are dropped from the result.
                return new DecodeResult
                {
                    Success = false,
                    ErrorMessage = $"Error during EXI decoding: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds the report by parsing xmlOutput again with XDocument and printing selected values
        /// as raw text; protocol only fills the first lines, while the headings and namespace URIs
        /// are fixed to the 2013 ISO 15118-2 set whatever protocol says.
        /// </summary>
        private static string GenerateAnalysisOutput(byte[] exiData, string protocol, string xmlOutput)
        {
            var analysis = new StringBuilder();
            // These two lines are written unconditionally; this method is only called after
            // decoding has already succeeded.
            analysis.AppendLine($"Trying {protocol} decoder...");
            analysis.AppendLine($"Successfully decoded as {protocol}");
            analysis.AppendLine();

            analysis.AppendLine("=== ISO 15118-2 V2G Message Analysis ===");
            analysis.AppendLine($"Message Type: {protocol} (2013)");

            // Try to parse the XML to extract detailed information
            try
            {
                // Any exception from here on, from parsing or from a missing element, lands in the
                // catch below, so the report keeps everything appended so far and ends with one
                // error line.
                var xmlDoc = XDocument.Parse(xmlOutput);
                // Elements are looked up by namespace URI, whatever prefix the XML gives them.
                var msgDef = XNamespace.Get("urn:iso:15118:2:2013:MsgDef");
                var msgHeader = XNamespace.Get("urn:iso:15118:2:2013:MsgHeader");
                var msgBody = XNamespace.Get("urn:iso:15118:2:2013:MsgBody");
                var msgDataTypes = XNamespace.Get("urn:iso:15118:2:2013:MsgDataTypes");

                var root = xmlDoc.Root;
                var header = root.Element(msgDef + "Header");
                var body = root.Element(msgDef + "Body");

                // Written as soon as the XML parses, whatever the root element holds.
                analysis.AppendLine("V2G_Message_isUsed: true");
                analysis.AppendLine();

                // Header information
                analysis.AppendLine("--- Header ---");
                if (header != null)
                {
                    // The SessionID text is expected to be pairs of hex digits, which
                    // FormatSessionId renders; an empty or missing ID leaves the Header section
                    // with just its heading.
                    var sessionId = header.Element(msgHeader + "SessionID")?.Value;
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        analysis.AppendLine($"SessionID: {FormatSessionId(sessionId)}");
                    }
                }
                analysis.AppendLine();

                // Body information
                analysis.AppendLine("--- Body ---");
                if (body != null)
                {
                    // Check for CurrentDemandReq
                    var currentDemandReq = body.Element(msgBody + "CurrentDemandReq");
                    // Only CurrentDemandReq gets a detailed section; a CurrentDemandRes body
                    // leaves the Body section with its heading alone.
                    if (currentDemandReq != null)
                    {
                        analysis.AppendLine("Message Type: CurrentDemandReq");
                        analysis.AppendLine();

                        // Parse CurrentDemandReq details
                        analysis.Append(ParseCurrentDemandReqAnalysis(currentDemandReq, msgBody, msgDataTypes));
                    }
                }

                // The structure debug below parses the same XML a second time on its own, with its
                // own error handling.
                analysis.AppendLine();

                // Add structure debug information
                analysis.Append(GenerateStructureDebug(xmlOutput));
            }
            catch (Exception ex)
            {
                // Text appended before the failure stays in place, so a partial report ends with
                // this line.
                analysis.AppendLine($"Error parsing XML for analysis: {ex.Message}");
            }

            return analysis.ToString();
        }

        /// <summary>
        /// Reads the string two characters at a time as hex bytes and renders each as its ASCII
        /// character when printable (32 to 126) or as '.', then returns the original hex followed
        /// by that text in parentheses. Example: "4142" gives "4142 (AB)", "41FF" gives "41FF
        /// (A.)". A pair that is not hex makes Convert.ToInt32 throw FormatException, which the
        /// caller's catch turns into an error line.
        /// </summary>
        private static string FormatSessionId(string sessionId)
        {
            // Convert hex string to ASCII text if possible
            var text = new StringBuilder();
            for (int i = 0; i < sessionId.Length; i += 2)
            {
                // Guards odd-length input: the last lone character has no partner and is skipped,
                // so "414" yields "414 (A)".
                if (i + 1 < sessionId.Length)
                {
                    var hexPair = sessionId.Substring(i, 2);
                    var byteValue = Convert.ToInt32(hexPair, 16);
                    if (byteValue >= 32 && byteValue <= 126) // Printable ASCII
                    {
                        text.Append((char)byteValue);
                    }
                    else
                    {
                        text.Append('.');
                    }
                }
            }

            return $"{sessionId} ({text})";
        }

        /// <summary>
        /// Prints the request's fields in a fixed order that differs from the XML order
        /// (EVTargetVoltage comes second here but last in the XML). Absent booleans print false and
        /// absent DC_EVStatus values print 0, so the report cannot tell a missing field from a
        /// false or zero one.
        /// </summary>
        private static string ParseCurrentDemandReqAnalysis(XElement currentDemandReq, XNamespace msgBody, XNamespace msgDataTypes)
        {
            var analysis = new StringBuilder();

            // DC_EVStatus
            var dcEvStatus = currentDemandReq.Element(msgBody + "DC_EVStatus");
            if (dcEvStatus != null)
            {
                analysis.AppendLine("DC_EVStatus:");
                var evReady = dcEvStatus.Element(msgDataTypes + "EVReady")?.Value;
                var evErrorCode = dcEvStatus.Element(msgDataTypes + "EVErrorCode")?.Value;
                var evResSOC = dcEvStatus.Element(msgDataTypes + "EVRESSSOC")?.Value;

                // ToLower normalises any letter case the XML holds; GenerateIso1Xml already writes
                // lowercase.
                analysis.AppendLine($"  EVReady: {evReady?.ToLower() ?? "false"}");
                analysis.AppendLine($"  EVErrorCode: {evErrorCode ?? "0"}");
                // A percent sign is appended to the raw text, so a value of 80 prints as "80%".
                analysis.AppendLine($"  EVRESSSOC: {evResSOC ?? "0"}%");
                analysis.AppendLine();
            }

            // EVTargetCurrent, EVTargetVoltage, etc.
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "EVTargetCurrent"));
            // Each ParsePhysicalValue call returns an empty string when its element is absent, so
            // optional limits simply vanish from the report instead of printing zeros.
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "EVTargetVoltage"));
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "EVMaximumVoltageLimit"));
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "EVMaximumCurrentLimit"));
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "EVMaximumPowerLimit"));

            // Boolean fields
            var bulkChargingComplete = currentDemandReq.Element(msgBody + "BulkChargingComplete")?.Value;
            var chargingComplete = currentDemandReq.Element(msgBody + "ChargingComplete")?.Value;

            // Unlike the physical values, these two lines always appear, showing false when the
            // element is absent.
            analysis.AppendLine($"BulkChargingComplete: {bulkChargingComplete?.ToLower() ?? "false"}");
            analysis.AppendLine($"ChargingComplete: {chargingComplete?.ToLower() ?? "false"}");
            analysis.AppendLine();

            // Time fields
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "RemainingTimeToFullSoC"));
            analysis.Append(ParsePhysicalValue(currentDemandReq, msgBody, msgDataTypes, "RemainingTimeToBulkSoC"));

            return analysis.ToString();
        }

        /// <summary>
        /// Returns a block with the raw Multiplier, Unit and Value texts, each "0" when missing, or
        /// an empty string when the element itself is absent; nothing is scaled or converted.
        /// Example: children 0, 3 and 100 under EVTargetCurrent give "EVTargetCurrent:", then "
        /// Multiplier: 0", "  Unit: 3", "  Value: 100", then a blank line.
        /// </summary>
        private static string ParsePhysicalValue(XElement parent, XNamespace msgBody, XNamespace msgDataTypes, string elementName)
        {
            var element = parent.Element(msgBody + elementName);
            if (element == null) return "";

            var multiplier = element.Element(msgDataTypes + "Multiplier")?.Value ?? "0";
            var unit = element.Element(msgDataTypes + "Unit")?.Value ?? "0";
            var value = element.Element(msgDataTypes + "Value")?.Value ?? "0";

            // These lines end with \n, whereas AppendLine elsewhere in the report uses
            // Environment.NewLine; the two match only where the platform newline is \n.
            return $"{elementName}:\n  Multiplier: {multiplier}\n  Unit: {unit}\n  Value: {value}\n\n";
        }

        /// <summary>
        /// Writes a compact list of presence flags and a few raw values from the same XML; its own
        /// try/catch means a failure here adds one error line after the analysis already built by
        /// the caller.
        /// </summary>
        private static string GenerateStructureDebug(string xmlOutput)
        {
            var debug = new StringBuilder();
            debug.AppendLine("=== Original EXI Structure Debug ===");

            try
            {
                var xmlDoc = XDocument.Parse(xmlOutput);
                // These URIs repeat those in GenerateAnalysisOutput, GenerateIso1Xml and
                // EncodeXmlToExi; any edit must be made in every copy or lookups find nothing.
                var msgDef = XNamespace.Get("urn:iso:15118:2:2013:MsgDef");
                var msgHeader = XNamespace.Get("urn:iso:15118:2:2013:MsgHeader");
                var msgBody = XNamespace.Get("urn:iso:15118:2:2013:MsgBody");
                var msgDataTypes = XNamespace.Get("urn:iso:15118:2:2013:MsgDataTypes");

                var root = xmlDoc.Root;
                debug.AppendLine("V2G_Message_isUsed: true");

                // Debug header
                var header = root.Element(msgDef + "Header");
                if (header != null)
                {
                    var sessionId = header.Element(msgHeader + "SessionID")?.Value;
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        // Half the hex length gives the byte count, e.g. 16 hex characters report
                        // length 8; integer division rounds an odd length down.
                        debug.AppendLine($"SessionID length: {sessionId.Length / 2}");
                    }
                }

                // Debug body
                var body = root.Element(msgDef + "Body");
                // The null-conditional lets a missing Body skip this section instead of throwing.
                var currentDemandReq = body?.Element(msgBody + "CurrentDemandReq");
                if (currentDemandReq != null)
                {
                    debug.AppendLine("CurrentDemandReq_isUsed: true");

                    // DC_EVStatus debug
                    var dcEvStatus = currentDemandReq.Element(msgBody + "DC_EVStatus");
                    if (dcEvStatus != null)
                    {
                        // The ?. chain keeps a missing EVReady from throwing on ToLower, so it
                        // prints false.
                        debug.AppendLine($"EVReady: {dcEvStatus.Element(msgDataTypes + "EVReady")?.Value?.ToLower() ?? "false"}");
                        debug.AppendLine($"EVErrorCode: {dcEvStatus.Element(msgDataTypes + "EVErrorCode")?.Value ?? "0"}");
                        debug.AppendLine($"EVRESSSOC: {dcEvStatus.Element(msgDataTypes + "EVRESSSOC")?.Value ?? "0"}");
                    }

                    // Physical values debug
                    var evTargetCurrent = currentDemandReq.Element(msgBody + "EVTargetCurrent");
                    // Only EVTargetCurrent gets its Multiplier, Unit and Value printed here; the
                    // other physical values get at most a presence flag.
                    if (evTargetCurrent != null)
                    {
                        var multiplier = evTargetCurrent.Element(msgDataTypes + "Multiplier")?.Value ?? "0";
                        var unit = evTargetCurrent.Element(msgDataTypes + "Unit")?.Value ?? "0";
                        var value = evTargetCurrent.Element(msgDataTypes + "Value")?.Value ?? "0";
                        debug.AppendLine($"EVTargetCurrent: M={multiplier}, U={unit}, V={value}");
                    }

                    // Check for optional fields
                    if (currentDemandReq.Element(msgBody + "EVMaximumVoltageLimit") != null)
                        debug.AppendLine("EVMaximumVoltageLimit_isUsed: true");
                    // Presence flags are written only for these six elements, one line each when
                    // the element exists; ChargingComplete and EVTargetVoltage get none.
                    if (currentDemandReq.Element(msgBody + "EVMaximumCurrentLimit") != null)
                        debug.AppendLine("EVMaximumCurrentLimit_isUsed: true");
                    if (currentDemandReq.Element(msgBody + "EVMaximumPowerLimit") != null)
                        debug.AppendLine("EVMaximumPowerLimit_isUsed: true");
                    if (currentDemandReq.Element(msgBody + "BulkChargingComplete") != null)
                        debug.AppendLine("BulkChargingComplete_isUsed: true");
                    if (currentDemandReq.Element(msgBody + "RemainingTimeToFullSoC") != null)
                        debug.AppendLine("RemainingTimeToFullSoC_isUsed: true");
                    if (currentDemandReq.Element(msgBody + "RemainingTimeToBulkSoC") != null)
                        debug.AppendLine("RemainingTimeToBulkSoC_isUsed: true");
                }

                debug.AppendLine("Structure dump saved to struct_exi.txt");
            }
            catch (Exception ex)
            {
                // Only this method's lines are affected; the caller's report above stays intact.
                debug.AppendLine($"Error generating structure debug: {ex.Message}");
            }

            return debug.ToString();
        }

        /// <summary>
        /// Prefixes here are ns1 to ns4; the readers look elements up by namespace URI, so any
        /// prefix resolves.
        /// </summary>
        private static string GenerateIso1Xml(V2GMessageExact message)
        {
            var result = new StringBuilder();
            // XDocument.Parse in the readers accepts this declaration inside a string; the
            // encoding it names only matters once a caller writes the text out as bytes.
            result.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // ns1 is the message envelope, ns2 the header, ns3 the body elements and ns4 the
            // data-type children; every element written below must use the prefix whose namespace
            // its reader looks it up in.
            result.Append("<ns1:V2G_Message xmlns:ns1=\"urn:iso:15118:2:2013:MsgDef\"");
            result.Append(" xmlns:ns2=\"urn:iso:15118:2:2013:MsgHeader\"");
            result.Append(" xmlns:ns3=\"urn:iso:15118:2:2013:MsgBody\"");
            result.AppendLine(" xmlns:ns4=\"urn:iso:15118:2:2013:MsgDataTypes\">");

            // Header
            if (!string.IsNullOrEmpty(message.SessionID))
            {
                // An empty or null SessionID drops the whole Header element. The ID is inserted as
                // is, so it is expected to be text, such as hex digits, that needs no XML
                // escaping.
                result.AppendLine("<ns1:Header><ns2:SessionID>" + message.SessionID + "</ns2:SessionID></ns1:Header>");
            }

            // Body
            result.Append("<ns1:Body>");
            // A request or a response body is emitted; the decoder reads no other body.
            if (message.Body != null && message.Body.CurrentDemandReq_isUsed && message.Body.CurrentDemandReq != null)
            {
                // Both the flag and a non-null object are required; because this branch is tested
                // first, a message flagging both request and response is written as a request
                // only.
                result.Append(WriteCurrentDemandReqXml(message.Body.CurrentDemandReq));
            }
            else if (message.Body != null && message.Body.CurrentDemandRes_isUsed && message.Body.CurrentDemandRes != null)
            {
                // When neither branch matches, Body is written as an empty element, which
                // EncodeXmlToExi rejects if the text is fed back to it.
                result.Append(WriteCurrentDemandResXml(message.Body.CurrentDemandRes));
            }
            result.AppendLine("</ns1:Body>");
            result.AppendLine("</ns1:V2G_Message>");

            return result.ToString();
        }

        /// <summary>
        /// Writes DC_EVStatus, EVTargetCurrent, the optional limits, the two completion flags, the
        /// remaining times and EVTargetVoltage last. ParseCurrentDemandReqXml finds each element by
        /// name, so within this class the order does not affect reading the XML back.
        /// </summary>
        private static string WriteCurrentDemandReqXml(CurrentDemandReqType req)
        {
            var xml = new StringBuilder();
            xml.Append("<ns3:CurrentDemandReq>");

            // DC_EVStatus
            if (req.DC_EVStatus != null)
            {
                // All three children are written whenever DC_EVStatus exists, so a zero error code
                // or a false EVReady still appears.
                xml.Append("<ns3:DC_EVStatus>");
                // bool.ToString gives "True" or "False"; ToLower turns them into "true" and
                // "false", which bool.Parse reads back.
                xml.Append($"<ns4:EVReady>{req.DC_EVStatus.EVReady.ToString().ToLower()}</ns4:EVReady>");
                xml.Append($"<ns4:EVErrorCode>{req.DC_EVStatus.EVErrorCode}</ns4:EVErrorCode>");
                xml.Append($"<ns4:EVRESSSOC>{req.DC_EVStatus.EVRESSSOC}</ns4:EVRESSSOC>");
                xml.Append("</ns3:DC_EVStatus>");
            }

            // EVTargetCurrent
            if (req.EVTargetCurrent != null)
            {
                xml.Append("<ns3:EVTargetCurrent>");
                xml.Append($"<ns4:Multiplier>{req.EVTargetCurrent.Multiplier}</ns4:Multiplier>");
                // The cast writes the numeric enum value rather than its name, which
                // ParsePhysicalValueXml reads back with int.Parse and a cast to UnitSymbolType.
                xml.Append($"<ns4:Unit>{(int)req.EVTargetCurrent.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.EVTargetCurrent.Value}</ns4:Value>");
                xml.Append("</ns3:EVTargetCurrent>");
            }

            // Optional fields
            if (req.EVMaximumVoltageLimit_isUsed && req.EVMaximumVoltageLimit != null)
            {
                // Optional members are emitted only when the flag is set and the object is
                // non-null; a flag set on a null object writes nothing.
                xml.Append("<ns3:EVMaximumVoltageLimit>");
                xml.Append($"<ns4:Multiplier>{req.EVMaximumVoltageLimit.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.EVMaximumVoltageLimit.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.EVMaximumVoltageLimit.Value}</ns4:Value>");
                xml.Append("</ns3:EVMaximumVoltageLimit>");
            }

            if (req.EVMaximumCurrentLimit_isUsed && req.EVMaximumCurrentLimit != null)
            {
                xml.Append("<ns3:EVMaximumCurrentLimit>");
                xml.Append($"<ns4:Multiplier>{req.EVMaximumCurrentLimit.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.EVMaximumCurrentLimit.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.EVMaximumCurrentLimit.Value}</ns4:Value>");
                xml.Append("</ns3:EVMaximumCurrentLimit>");
            }

            if (req.EVMaximumPowerLimit_isUsed && req.EVMaximumPowerLimit != null)
            {
                xml.Append("<ns3:EVMaximumPowerLimit>");
                xml.Append($"<ns4:Multiplier>{req.EVMaximumPowerLimit.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.EVMaximumPowerLimit.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.EVMaximumPowerLimit.Value}</ns4:Value>");
                xml.Append("</ns3:EVMaximumPowerLimit>");
            }

            if (req.BulkChargingComplete_isUsed)
            {
                // The two completion flags depend on their _isUsed flags alone, since a bool
                // always has a value to write.
                xml.Append($"<ns3:BulkChargingComplete>{req.BulkChargingComplete.ToString().ToLower()}</ns3:BulkChargingComplete>");
            }

            if (req.ChargingComplete_isUsed)
            {
                xml.Append($"<ns3:ChargingComplete>{req.ChargingComplete.ToString().ToLower()}</ns3:ChargingComplete>");
            }

            if (req.RemainingTimeToFullSoC_isUsed && req.RemainingTimeToFullSoC != null)
            {
                xml.Append("<ns3:RemainingTimeToFullSoC>");
                xml.Append($"<ns4:Multiplier>{req.RemainingTimeToFullSoC.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.RemainingTimeToFullSoC.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.RemainingTimeToFullSoC.Value}</ns4:Value>");
                xml.Append("</ns3:RemainingTimeToFullSoC>");
            }

            if (req.RemainingTimeToBulkSoC_isUsed && req.RemainingTimeToBulkSoC != null)
            {
                xml.Append("<ns3:RemainingTimeToBulkSoC>");
                xml.Append($"<ns4:Multiplier>{req.RemainingTimeToBulkSoC.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.RemainingTimeToBulkSoC.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.RemainingTimeToBulkSoC.Value}</ns4:Value>");
                xml.Append("</ns3:RemainingTimeToBulkSoC>");
            }

            // EVTargetVoltage
            if (req.EVTargetVoltage != null)
            {
                // EVTargetVoltage has no flag and is written whenever non-null, after all the
                // optional fields.
                xml.Append("<ns3:EVTargetVoltage>");
                xml.Append($"<ns4:Multiplier>{req.EVTargetVoltage.Multiplier}</ns4:Multiplier>");
                xml.Append($"<ns4:Unit>{(int)req.EVTargetVoltage.Unit}</ns4:Unit>");
                xml.Append($"<ns4:Value>{req.EVTargetVoltage.Value}</ns4:Value>");
                xml.Append("</ns3:EVTargetVoltage>");
            }

            xml.Append("</ns3:CurrentDemandReq>");
            return xml.ToString();
        }

        /// <summary>
        /// Writes the elements that ParseCurrentDemandResXml reads, in schema order. Enums other
        /// than ResponseCode are written as integers, as the parser reads them; MeterInfo's
        /// fields are written when set, as the encoder writes them.
        /// </summary>
        private static string WriteCurrentDemandResXml(CurrentDemandResType res)
        {
            var xml = new StringBuilder();
            xml.Append("<ns3:CurrentDemandRes>");
            // ResponseCode is written with the enum's ToString, i.e. its member name, which
            // ParseCurrentDemandResXml reads with Enum.Parse; a value with no named member would
            // appear as a number, which Enum.Parse also accepts.
            xml.Append($"<ns3:ResponseCode>{res.ResponseCode}</ns3:ResponseCode>");

            // Unlike the request writer, this method checks no member for null before use; any
            // exception raised here is caught in DecodeExiMessage and reported in ErrorMessage.
            var status = res.DC_EVSEStatus;
            xml.Append("<ns3:DC_EVSEStatus>");
            xml.Append($"<ns4:NotificationMaxDelay>{status.NotificationMaxDelay}</ns4:NotificationMaxDelay>");
            xml.Append($"<ns4:EVSENotification>{(int)status.EVSENotification}</ns4:EVSENotification>");
            // EVSEIsolationStatus is the only optional child of DC_EVSEStatus and appears just
            // when its flag is set.
            if (status.EVSEIsolationStatus_isUsed)
                xml.Append($"<ns4:EVSEIsolationStatus>{(int)status.EVSEIsolationStatus}</ns4:EVSEIsolationStatus>");
            xml.Append($"<ns4:EVSEStatusCode>{(int)status.EVSEStatusCode}</ns4:EVSEStatusCode>");
            xml.Append("</ns3:DC_EVSEStatus>");

            // Present voltage and current are written unconditionally through
            // WritePhysicalValueXml.
            WritePhysicalValueXml(xml, "EVSEPresentVoltage", res.EVSEPresentVoltage);
            WritePhysicalValueXml(xml, "EVSEPresentCurrent", res.EVSEPresentCurrent);
            // The three limit-achieved booleans are always written, lowercased so bool.Parse reads
            // them back.
            xml.Append($"<ns3:EVSECurrentLimitAchieved>{res.EVSECurrentLimitAchieved.ToString().ToLower()}</ns3:EVSECurrentLimitAchieved>");
            xml.Append($"<ns3:EVSEVoltageLimitAchieved>{res.EVSEVoltageLimitAchieved.ToString().ToLower()}</ns3:EVSEVoltageLimitAchieved>");
            xml.Append($"<ns3:EVSEPowerLimitAchieved>{res.EVSEPowerLimitAchieved.ToString().ToLower()}</ns3:EVSEPowerLimitAchieved>");
            // Only the flag is checked for these limits, so a flagged limit must hold a value.
            if (res.EVSEMaximumVoltageLimit_isUsed)
                WritePhysicalValueXml(xml, "EVSEMaximumVoltageLimit", res.EVSEMaximumVoltageLimit);
            if (res.EVSEMaximumCurrentLimit_isUsed)
                WritePhysicalValueXml(xml, "EVSEMaximumCurrentLimit", res.EVSEMaximumCurrentLimit);
            if (res.EVSEMaximumPowerLimit_isUsed)
                WritePhysicalValueXml(xml, "EVSEMaximumPowerLimit", res.EVSEMaximumPowerLimit);
            // SecurityElement.Escape turns characters such as & and < into entities so the text
            // stays well-formed; XDocument decodes them again when the parser reads Value.
            xml.Append($"<ns3:EVSEID>{SecurityElement.Escape(res.EVSEID)}</ns3:EVSEID>");
            xml.Append($"<ns3:SAScheduleTupleID>{res.SAScheduleTupleID}</ns3:SAScheduleTupleID>");

            if (res.MeterInfo_isUsed)
            {
                var meter = res.MeterInfo;
                xml.Append("<ns3:MeterInfo>");
                xml.Append($"<ns4:MeterID>{SecurityElement.Escape(meter.MeterID)}</ns4:MeterID>");
                // Zero numeric fields and an empty MeterStatus are treated as unset and left out
                // of the XML, while MeterID is always written.
                if (meter.MeterReading != 0) xml.Append($"<ns4:MeterReading>{meter.MeterReading}</ns4:MeterReading>");
                if (meter.SigMeterReading != 0) xml.Append($"<ns4:SigMeterReading>{meter.SigMeterReading}</ns4:SigMeterReading>");
                if (!string.IsNullOrEmpty(meter.MeterStatus)) xml.Append($"<ns4:MeterStatus>{SecurityElement.Escape(meter.MeterStatus)}</ns4:MeterStatus>");
                if (meter.TMeter != 0) xml.Append($"<ns4:TMeter>{meter.TMeter}</ns4:TMeter>");
                xml.Append("</ns3:MeterInfo>");
            }

            if (res.ReceiptRequired_isUsed)
            {
                // ReceiptRequired is written only when flagged, lowercased like the other
                // booleans.
                xml.Append($"<ns3:ReceiptRequired>{res.ReceiptRequired.ToString().ToLower()}</ns3:ReceiptRequired>");
            }

            xml.Append("</ns3:CurrentDemandRes>");
            return xml.ToString();
        }

        /// <summary>
        /// Appends straight into the caller's builder; name becomes the ns3 element name and
        /// value's three members become ns4 children, e.g. name "EVSEPresentVoltage" gives
        /// &lt;ns3:EVSEPresentVoltage&gt; holding Multiplier, Unit as an int, and Value. value is
        /// used without a null check.
        /// </summary>
        private static void WritePhysicalValueXml(StringBuilder xml, string name, PhysicalValueType value)
        {
            xml.Append($"<ns3:{name}>");
            xml.Append($"<ns4:Multiplier>{value.Multiplier}</ns4:Multiplier>");
            xml.Append($"<ns4:Unit>{(int)value.Unit}</ns4:Unit>");
            xml.Append($"<ns4:Value>{value.Value}</ns4:Value>");
            xml.Append($"</ns3:{name}>");
        }

        /// <summary>
        /// Unlike DecodeExiMessage, failures throw: every exception, from XML parsing, field
        /// parsing or the encoder, is rethrown as a plain Exception whose message gains a prefix
        /// and which keeps the original as InnerException. Elements are matched by namespace URI,
        /// so any prefixes work.
        /// </summary>
        public static byte[] EncodeXmlToExi(string xmlContent)
        {
            try
            {
                // Parse the XML content
                var xmlDoc = XDocument.Parse(xmlContent);
                var msgDef = XNamespace.Get("urn:iso:15118:2:2013:MsgDef");
                var msgHeader = XNamespace.Get("urn:iso:15118:2:2013:MsgHeader");
                var msgBody = XNamespace.Get("urn:iso:15118:2:2013:MsgBody");
                var msgDataTypes = XNamespace.Get("urn:iso:15118:2:2013:MsgDataTypes");

                var root = xmlDoc.Root;
                // Header and Body are matched by namespace as well as name, so a Body in another
                // namespace counts as missing.
                var header = root?.Element(msgDef + "Header");
                var body = root?.Element(msgDef + "Body");

                if (body == null)
                    throw new Exception("No Body element found in XML");

                // Parse V2G message
                var exactMessage = new V2GMessageExact();

                // Parse header
                if (header != null)
                {
                    var sessionIdElement = header.Element(msgHeader + "SessionID");
                    if (sessionIdElement != null)
                    {
                        // SessionID is copied as raw text whatever its format; a missing Header or
                        // SessionID leaves the message's default.
                        exactMessage.SessionID = sessionIdElement.Value;
                    }
                }

                // Parse body - CurrentDemandReq
                exactMessage.Body = new BodyType();
                // Request takes precedence: a Body holding both elements is encoded as a
                // CurrentDemandReq only, matching the order in GenerateIso1Xml.
                var currentDemandReq = body.Element(msgBody + "CurrentDemandReq");
                if (currentDemandReq != null)
                {
                    exactMessage.Body.CurrentDemandReq = ParseCurrentDemandReqXml(currentDemandReq, msgBody, msgDataTypes);
                    // The flag must be set with the object, since GenerateIso1Xml selects the body
                    // by this flag as well as by a non-null value.
                    exactMessage.Body.CurrentDemandReq_isUsed = true;
                }
                else
                {
                    // Check for CurrentDemandRes
                    var currentDemandRes = body.Element(msgBody + "CurrentDemandRes");
                    if (currentDemandRes != null)
                    {
                        exactMessage.Body.CurrentDemandRes = ParseCurrentDemandResXml(currentDemandRes, msgBody, msgDataTypes);
                        exactMessage.Body.CurrentDemandRes_isUsed = true;
                    }
                    else
                    {
                        // Any other body element, or an empty Body, ends here, and the catch below
                        // wraps the message.
                        throw new Exception("Unsupported message type for encoding - supported: CurrentDemandReq, CurrentDemandRes");
                    }
                }

                // Encode to EXI
                return EXI.EXIEncoderExact.EncodeV2GMessage(exactMessage);
            }
            catch (Exception ex)
            {
                // The outer message nests the inner one, so a missing Body yields "Failed to
                // encode XML to EXI: No Body element found in XML".
                throw new Exception($"Failed to encode XML to EXI: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reverses WriteCurrentDemandReqXml: each child is found by name, so XML order is
        /// irrelevant; each optional _isUsed flag is set only when its element exists; required
        /// elements that are absent leave their members as the new object set them rather than
        /// failing. Bad text throws from the Parse calls and reaches EncodeXmlToExi's catch.
        /// </summary>
        private static CurrentDemandReqType ParseCurrentDemandReqXml(XElement reqElement, XNamespace msgBody, XNamespace msgDataTypes)
        {
            var req = new CurrentDemandReqType();

            // Parse DC_EVStatus
            var dcEvStatus = reqElement.Element(msgBody + "DC_EVStatus");
            if (dcEvStatus != null)
            {
                req.DC_EVStatus = new DC_EVStatusType();

                var evReady = dcEvStatus.Element(msgDataTypes + "EVReady");
                // bool.Parse takes "true" or "false" in any letter case; "1" or "0" throws
                // FormatException.
                if (evReady != null) req.DC_EVStatus.EVReady = bool.Parse(evReady.Value);

                var evErrorCode = dcEvStatus.Element(msgDataTypes + "EVErrorCode");
                if (evErrorCode != null) req.DC_EVStatus.EVErrorCode = int.Parse(evErrorCode.Value);

                var evResSOC = dcEvStatus.Element(msgDataTypes + "EVRESSSOC");
                // byte.Parse limits the value to 0 to 255, so "300" throws OverflowException.
                if (evResSOC != null) req.DC_EVStatus.EVRESSSOC = byte.Parse(evResSOC.Value);
            }

            // Parse EVTargetCurrent (required)
            var evTargetCurrent = reqElement.Element(msgBody + "EVTargetCurrent");
            if (evTargetCurrent != null)
            {
                // EVTargetCurrent has no _isUsed flag; presence is carried by the member being
                // set.
                req.EVTargetCurrent = ParsePhysicalValueXml(evTargetCurrent, msgDataTypes);
            }

            // Parse optional fields
            var evMaxVoltage = reqElement.Element(msgBody + "EVMaximumVoltageLimit");
            if (evMaxVoltage != null)
            {
                req.EVMaximumVoltageLimit = ParsePhysicalValueXml(evMaxVoltage, msgDataTypes);
                // The flag is set with the value, matching the writer's check of both flag and
                // object.
                req.EVMaximumVoltageLimit_isUsed = true;
            }

            var evMaxCurrent = reqElement.Element(msgBody + "EVMaximumCurrentLimit");
            if (evMaxCurrent != null)
            {
                req.EVMaximumCurrentLimit = ParsePhysicalValueXml(evMaxCurrent, msgDataTypes);
                req.EVMaximumCurrentLimit_isUsed = true;
            }

            var evMaxPower = reqElement.Element(msgBody + "EVMaximumPowerLimit");
            if (evMaxPower != null)
            {
                req.EVMaximumPowerLimit = ParsePhysicalValueXml(evMaxPower, msgDataTypes);
                req.EVMaximumPowerLimit_isUsed = true;
            }

            var bulkCharging = reqElement.Element(msgBody + "BulkChargingComplete");
            if (bulkCharging != null)
            {
                // The element's presence sets the flag even when its value is false, so a written
                // false survives the round trip.
                req.BulkChargingComplete = bool.Parse(bulkCharging.Value);
                req.BulkChargingComplete_isUsed = true;
            }

            var chargingComplete = reqElement.Element(msgBody + "ChargingComplete");
            if (chargingComplete != null)
            {
                req.ChargingComplete = bool.Parse(chargingComplete.Value);
                req.ChargingComplete_isUsed = true;
            }

            var remainingFull = reqElement.Element(msgBody + "RemainingTimeToFullSoC");
            if (remainingFull != null)
            {
                req.RemainingTimeToFullSoC = ParsePhysicalValueXml(remainingFull, msgDataTypes);
                req.RemainingTimeToFullSoC_isUsed = true;
            }

            var remainingBulk = reqElement.Element(msgBody + "RemainingTimeToBulkSoC");
            if (remainingBulk != null)
            {
                req.RemainingTimeToBulkSoC = ParsePhysicalValueXml(remainingBulk, msgDataTypes);
                req.RemainingTimeToBulkSoC_isUsed = true;
            }

            // Parse EVTargetVoltage (required)
            var evTargetVoltage = reqElement.Element(msgBody + "EVTargetVoltage");
            if (evTargetVoltage != null)
            {
                // Looked up last to mirror the writer, though lookup by name makes the position
                // irrelevant here.
                req.EVTargetVoltage = ParsePhysicalValueXml(evTargetVoltage, msgDataTypes);
            }

            return req;
        }

        /// <summary>
        /// Reverses WriteCurrentDemandResXml; absent required elements leave their members as the
        /// new object set them. Numeric text must fit the target types: NotificationMaxDelay 0 to
        /// 65535, SAScheduleTupleID 0 to 255, SigMeterReading -128 to 127, MeterReading
        /// non-negative, otherwise OverflowException.
        /// </summary>
        private static CurrentDemandResType ParseCurrentDemandResXml(XElement resElement, XNamespace msgBody, XNamespace msgDataTypes)
        {
            var res = new CurrentDemandResType();

            // Parse ResponseCode
            var responseCode = resElement.Element(msgBody + "ResponseCode");
            if (responseCode != null)
            {
                // Enum.Parse is case-sensitive and accepts a member name or a number; an unknown
                // name throws ArgumentException, while an unmatched number is accepted as is.
                res.ResponseCode = (ResponseCodeType)Enum.Parse(typeof(ResponseCodeType), responseCode.Value);
            }

            // Parse DC_EVSEStatus (required)
            var dcEvseStatus = resElement.Element(msgBody + "DC_EVSEStatus");
            if (dcEvseStatus != null)
            {
                // A fresh status object is created, so children missing from the XML keep
                // DC_EVSEStatusType's defaults.
                res.DC_EVSEStatus = new DC_EVSEStatusType();

                var notificationMaxDelay = dcEvseStatus.Element(msgDataTypes + "NotificationMaxDelay");
                if (notificationMaxDelay != null)
                    res.DC_EVSEStatus.NotificationMaxDelay = ushort.Parse(notificationMaxDelay.Value);

                var evseNotification = dcEvseStatus.Element(msgDataTypes + "EVSENotification");
                if (evseNotification != null)
                    res.DC_EVSEStatus.EVSENotification = (EVSENotificationType)int.Parse(evseNotification.Value);

                var evseIsolationStatus = dcEvseStatus.Element(msgDataTypes + "EVSEIsolationStatus");
                if (evseIsolationStatus != null)
                {
                    res.DC_EVSEStatus.EVSEIsolationStatus = (IsolationLevelType)int.Parse(evseIsolationStatus.Value);
                    // The isolation flag is set only when the element exists, mirroring the
                    // writer's conditional output.
                    res.DC_EVSEStatus.EVSEIsolationStatus_isUsed = true;
                }

                var evseStatusCode = dcEvseStatus.Element(msgDataTypes + "EVSEStatusCode");
                if (evseStatusCode != null)
                    res.DC_EVSEStatus.EVSEStatusCode = (DC_EVSEStatusCodeType)int.Parse(evseStatusCode.Value);
            }

            // Parse EVSEPresentVoltage (required)
            var evsePresentVoltage = resElement.Element(msgBody + "EVSEPresentVoltage");
            if (evsePresentVoltage != null)
            {
                res.EVSEPresentVoltage = ParsePhysicalValueXml(evsePresentVoltage, msgDataTypes);
            }

            // Parse EVSEPresentCurrent (required)
            var evsePresentCurrent = resElement.Element(msgBody + "EVSEPresentCurrent");
            if (evsePresentCurrent != null)
            {
                res.EVSEPresentCurrent = ParsePhysicalValueXml(evsePresentCurrent, msgDataTypes);
            }

            // Parse limit achieved flags
            var currentLimitAchieved = resElement.Element(msgBody + "EVSECurrentLimitAchieved");
            if (currentLimitAchieved != null)
                res.EVSECurrentLimitAchieved = bool.Parse(currentLimitAchieved.Value);

            var voltageLimitAchieved = resElement.Element(msgBody + "EVSEVoltageLimitAchieved");
            if (voltageLimitAchieved != null)
                res.EVSEVoltageLimitAchieved = bool.Parse(voltageLimitAchieved.Value);

            var powerLimitAchieved = resElement.Element(msgBody + "EVSEPowerLimitAchieved");
            if (powerLimitAchieved != null)
                res.EVSEPowerLimitAchieved = bool.Parse(powerLimitAchieved.Value);

            // Parse optional max limit fields
            var maxVoltageLimit = resElement.Element(msgBody + "EVSEMaximumVoltageLimit");
            if (maxVoltageLimit != null)
            {
                res.EVSEMaximumVoltageLimit = ParsePhysicalValueXml(maxVoltageLimit, msgDataTypes);
                res.EVSEMaximumVoltageLimit_isUsed = true;
            }

            var maxCurrentLimit = resElement.Element(msgBody + "EVSEMaximumCurrentLimit");
            if (maxCurrentLimit != null)
            {
                res.EVSEMaximumCurrentLimit = ParsePhysicalValueXml(maxCurrentLimit, msgDataTypes);
                res.EVSEMaximumCurrentLimit_isUsed = true;
            }

            var maxPowerLimit = resElement.Element(msgBody + "EVSEMaximumPowerLimit");
            if (maxPowerLimit != null)
            {
                res.EVSEMaximumPowerLimit = ParsePhysicalValueXml(maxPowerLimit, msgDataTypes);
                res.EVSEMaximumPowerLimit_isUsed = true;
            }

            // Parse EVSEID (required)
            var evseId = resElement.Element(msgBody + "EVSEID");
            if (evseId != null)
                res.EVSEID = evseId.Value;

            // Parse SAScheduleTupleID (required)
            var saScheduleTupleId = resElement.Element(msgBody + "SAScheduleTupleID");
            if (saScheduleTupleId != null)
                res.SAScheduleTupleID = byte.Parse(saScheduleTupleId.Value);

            // Parse MeterInfo (optional)
            var meterInfo = resElement.Element(msgBody + "MeterInfo");
            if (meterInfo != null)
            {
                // MeterInfo_isUsed is set once the element exists, even if it has no children.
                res.MeterInfo = new MeterInfoType();

                var meterId = meterInfo.Element(msgDataTypes + "MeterID");
                if (meterId != null) res.MeterInfo.MeterID = meterId.Value;

                var meterReading = meterInfo.Element(msgDataTypes + "MeterReading");
                // ulong.Parse rejects negatives, so "-1" throws OverflowException.
                if (meterReading != null) res.MeterInfo.MeterReading = ulong.Parse(meterReading.Value);

                var sigMeterReading = meterInfo.Element(msgDataTypes + "SigMeterReading");
                // The target is sbyte, so "200" throws OverflowException.
                if (sigMeterReading != null) res.MeterInfo.SigMeterReading = sbyte.Parse(sigMeterReading.Value);

                var meterStatus = meterInfo.Element(msgDataTypes + "MeterStatus");
                if (meterStatus != null) res.MeterInfo.MeterStatus = meterStatus.Value;

                var tMeter = meterInfo.Element(msgDataTypes + "TMeter");
                if (tMeter != null) res.MeterInfo.TMeter = long.Parse(tMeter.Value);

                // Set after the children so the flag marks a fully read MeterInfo; children absent
                // from the XML keep MeterInfoType's defaults.
                res.MeterInfo_isUsed = true;
            }

            // Parse ReceiptRequired (optional)
            var receiptRequired = resElement.Element(msgBody + "ReceiptRequired");
            if (receiptRequired != null)
            {
                // ReceiptRequired is flagged only when present, so an absent element is distinct
                // from false.
                res.ReceiptRequired = bool.Parse(receiptRequired.Value);
                res.ReceiptRequired_isUsed = true;
            }

            return res;
        }

        /// <summary>
        /// Missing children keep PhysicalValueType's defaults. Multiplier must fit sbyte (-128 to
        /// 127) and Value short (-32768 to 32767), so a Value of 40000 throws OverflowException;
        /// Unit accepts any int and is cast to UnitSymbolType. The Parse calls use the current
        /// culture's number format.
        /// </summary>
        private static PhysicalValueType ParsePhysicalValueXml(XElement element, XNamespace msgDataTypes)
        {
            var value = new PhysicalValueType();

            var multiplier = element.Element(msgDataTypes + "Multiplier");
            if (multiplier != null) value.Multiplier = sbyte.Parse(multiplier.Value);

            var unit = element.Element(msgDataTypes + "Unit");
            if (unit != null) value.Unit = (UnitSymbolType)int.Parse(unit.Value);

            var valueElement = element.Element(msgDataTypes + "Value");
            // Multiplier and Value stay separate raw integers; nothing combines or scales them
            // here.
            if (valueElement != null) value.Value = short.Parse(valueElement.Value);

            return value;
        }
    }
}
