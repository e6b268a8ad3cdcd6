using System;
using System.Text;
using V2GDecoderNet.V2G;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Exact port of C EXI encoder functions from projects/v2g-decoder-c/src/exi/exiencode.c
    /// Function-by-function port to match C implementation exactly
    /// </summary>
    public static class EXIEncoderExact
    {
        /// <summary>
        /// Exact port of C V2G message encoding
        /// Function: encode_exi_v2g_message
        /// Encodes complete V2G message with EXI header
        /// </summary>
        public static byte[] EncodeV2GMessage(V2GMessageExact message)
        {
            try
            {
                // The buffer holds 4096 bytes, and a message that needs more fails inside the
                // stream and reaches the catch below.
                var stream = new BitOutputStreamExact(EXIConstantsExact.BUFFER_SIZE);
                
                // Write EXI header exactly like C implementation
                stream.WriteNBitUnsignedInteger(8, EXIConstantsExact.EXI_HEADER_SIMPLE);
                // The header takes 15 bits in all (8 + 7), so the body starts partway through
                // a byte and not on a byte boundary.
                stream.WriteNBitUnsignedInteger(7, 76);   // 0x4C
                
                // Encode document structure
                EncodeV2GMessageContent(stream, message);
                
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"EXI encoding error: {ex.Message}");
                // Every failure, including the unsupported-body case, comes back as a plain
                // Exception that wraps the first one, so callers cannot tell the cases apart by
                // type.
                throw new Exception($"Failed to encode V2G message: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Exact port of C V2G message content encoding
        /// Function: encode_iso2V2G_Message
        /// </summary>
        private static void EncodeV2GMessageContent(BitOutputStreamExact stream, V2GMessageExact message)
        {
            // Event START_ELEMENT Header
            stream.WriteNBitUnsignedInteger(1, 0);
            // A null session ID fails in ConvertHexStringToBytes, and so does one of odd length.
            EncodeMessageHeader(stream, message.SessionID);
            
            // Event START_ELEMENT Body 
            stream.WriteNBitUnsignedInteger(1, 0);
            EncodeBodyType(stream, message.Body);
            
            // Event END_DOCUMENT
            stream.WriteNBitUnsignedInteger(1, 0);
        }
        
        /// <summary>
        /// Exact port of C session header encoding
        /// Function: encode_iso2MessageHeaderType
        /// </summary>
        private static void EncodeMessageHeader(BitOutputStreamExact stream, string sessionId)
        {
            // Session ID (octets)
            stream.WriteNBitUnsignedInteger(1, 0);  // SessionID event
            
            // Convert hex string to bytes
            byte[] sessionBytes = ConvertHexStringToBytes(sessionId);
            
            // Octets structure
            stream.WriteNBitUnsignedInteger(1, 0);  // has content
            // The length is written as a variable-length unsigned integer and not as a fixed-width
            // field, so the decoder has to read it the same way.
            stream.WriteUnsignedInteger(sessionBytes.Length);  // length
            
            // Octets content
            WriteBytes(stream, sessionBytes);
            
            // No SignatureOptional element  
            stream.WriteNBitUnsignedInteger(1, 0);
            
            // END_ELEMENT 
            stream.WriteNBitUnsignedInteger(2, 2);  // Fixed value
        }
        
        /// <summary>
        /// Exact port of C body type encoding
        /// Function: encode_iso2BodyType
        /// </summary>
        private static void EncodeBodyType(BitOutputStreamExact stream, BodyType body)
        {
            // Handle specific V2G message types based on what's present
            if (body.CurrentDemandReq_isUsed)
            {
                // CurrentDemandReq - event code 13
                stream.WriteNBitUnsignedInteger(6, 13);
                // Only one body type is written. If both flags are set, the request wins and the
                // response is dropped.
                EncodeCurrentDemandReqType(stream, body.CurrentDemandReq);
            }
            else if (body.CurrentDemandRes_isUsed)
            {
                // CurrentDemandRes - event code 14  
                stream.WriteNBitUnsignedInteger(6, 14);
                EncodeCurrentDemandResType(stream, body.CurrentDemandRes);
            }
            else
            {
                // Any body other than CurrentDemandReq or CurrentDemandRes gets no bits, because
                // encoding stops here.
                throw new Exception("Unsupported message type for encoding. Currently supported: CurrentDemandReq, CurrentDemandRes");
            }
            
            // END_ELEMENT Body
            stream.WriteNBitUnsignedInteger(1, 0);
        }
        
        /// <summary>
        /// Exact port of C current demand request encoding
        /// Function: encode_iso2CurrentDemandReqType
        /// </summary>
        private static void EncodeCurrentDemandReqType(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // The DC_EVStatus and EVTargetCurrent fields are always written first and have no
            // presence flag.
            stream.WriteNBitUnsignedInteger(1, 0);  // DC_EVStatus
            EncodeDC_EVStatusType(stream, req.DC_EVStatus);
            
            stream.WriteNBitUnsignedInteger(1, 0);  // EVTargetCurrent
            EncodePhysicalValueType(stream, req.EVTargetCurrent);
            
            // Optional limits, BulkChargingComplete and ChargingComplete follow
            EncodeOptionalElements275(stream, req);
        }
        
        /// <summary>
        /// Optional elements encoding - after EVTargetCurrent
        /// </summary>
        private static void EncodeOptionalElements275(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // Each level of the 275 to 282 helpers takes the first optional field that is present.
            // The event code width shrinks as fewer choices remain: 3 bits, then 2, then 1.
            if (req.EVMaximumVoltageLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 0);  // EVMaximumVoltageLimit
                EncodePhysicalValueType(stream, req.EVMaximumVoltageLimit);
                EncodeOptionalElements276(stream, req);
            }
            else if (req.EVMaximumCurrentLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 1);  // EVMaximumCurrentLimit
                EncodePhysicalValueType(stream, req.EVMaximumCurrentLimit);
                EncodeOptionalElements277(stream, req);
            }
            else if (req.EVMaximumPowerLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 2);  // EVMaximumPowerLimit
                EncodePhysicalValueType(stream, req.EVMaximumPowerLimit);
                EncodeOptionalElements278(stream, req);
            }
            else if (req.BulkChargingComplete_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 3);  // BulkChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.BulkChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements279(stream, req);
            }
            else
            {
                // If no earlier optional field is present, ChargingComplete is always written,
                // because the grammar treats it as mandatory.
                stream.WriteNBitUnsignedInteger(3, 4);  // ChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.ChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements280(stream, req);
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after EVMaximumVoltageLimit
        /// </summary>
        private static void EncodeOptionalElements276(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            if (req.EVMaximumCurrentLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 0);  // EVMaximumCurrentLimit
                EncodePhysicalValueType(stream, req.EVMaximumCurrentLimit);
                EncodeOptionalElements277(stream, req);
            }
            else if (req.EVMaximumPowerLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 1);  // EVMaximumPowerLimit
                EncodePhysicalValueType(stream, req.EVMaximumPowerLimit);
                EncodeOptionalElements278(stream, req);
            }
            else if (req.BulkChargingComplete_isUsed)
            {
                stream.WriteNBitUnsignedInteger(3, 2);  // BulkChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.BulkChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements279(stream, req);
            }
            else
            {
                stream.WriteNBitUnsignedInteger(3, 3);  // ChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.ChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements280(stream, req);
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after EVMaximumCurrentLimit
        /// </summary>
        private static void EncodeOptionalElements277(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            if (req.EVMaximumPowerLimit_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0);  // EVMaximumPowerLimit
                EncodePhysicalValueType(stream, req.EVMaximumPowerLimit);
                EncodeOptionalElements278(stream, req);
            }
            else if (req.BulkChargingComplete_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 1);  // BulkChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.BulkChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements279(stream, req);
            }
            else
            {
                stream.WriteNBitUnsignedInteger(2, 2);  // ChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.ChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements280(stream, req);
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after EVMaximumPowerLimit
        /// </summary>
        private static void EncodeOptionalElements278(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // From this point only BulkChargingComplete or ChargingComplete can follow, and a
            // choice of two takes a 2-bit code in this grammar.
            if (req.BulkChargingComplete_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0);  // BulkChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.BulkChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements279(stream, req);
            }
            else
            {
                stream.WriteNBitUnsignedInteger(2, 1);  // ChargingComplete
                stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
                stream.WriteNBitUnsignedInteger(1, req.ChargingComplete ? 1 : 0);
                stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
                EncodeOptionalElements280(stream, req);
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after BulkChargingComplete (ChargingComplete is required)
        /// </summary>
        private static void EncodeOptionalElements279(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // ChargingComplete has no alternative at this stage, so its event code is a single 0
            // bit.
            stream.WriteNBitUnsignedInteger(1, 0);  // ChargingComplete
            stream.WriteNBitUnsignedInteger(1, 0);  // Boolean content
            stream.WriteNBitUnsignedInteger(1, req.ChargingComplete ? 1 : 0);
            stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT
            EncodeOptionalElements280(stream, req);
        }
        
        /// <summary>
        /// Optional elements encoding - after ChargingComplete
        /// </summary>
        private static void EncodeOptionalElements280(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // Check remaining optional elements: RemainingTimeToFullSoC, RemainingTimeToBulkSoC, EVTargetVoltage
            if (req.RemainingTimeToFullSoC_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0);  // RemainingTimeToFullSoC
                EncodePhysicalValueType(stream, req.RemainingTimeToFullSoC);
                // After RemainingTimeToFullSoC, potentially RemainingTimeToBulkSoC and EVTargetVoltage remain
                EncodeOptionalElements281(stream, req);
            }
            else if (req.RemainingTimeToBulkSoC_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 1);  // RemainingTimeToBulkSoC 
                EncodePhysicalValueType(stream, req.RemainingTimeToBulkSoC);
                // After RemainingTimeToBulkSoC, potentially EVTargetVoltage remains
                EncodeOptionalElements282(stream, req);
            }
            else
            {
                // If neither remaining-time field is set, EVTargetVoltage is written
                // unconditionally. Its value is read even when no flag marks it as used.
                stream.WriteNBitUnsignedInteger(2, 2);  // EVTargetVoltage (only one left)
                EncodePhysicalValueType(stream, req.EVTargetVoltage);
                // End of optional elements
                stream.WriteNBitUnsignedInteger(1, 0);  // Boundary/EE event
                return;
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after RemainingTimeToFullSoC
        /// </summary>
        private static void EncodeOptionalElements281(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            if (req.RemainingTimeToBulkSoC_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0);  // RemainingTimeToBulkSoC
                EncodePhysicalValueType(stream, req.RemainingTimeToBulkSoC);
                // After RemainingTimeToBulkSoC, potentially EVTargetVoltage remains
                EncodeOptionalElements282(stream, req);
            }
            else
            {
                stream.WriteNBitUnsignedInteger(2, 1);  // EVTargetVoltage 
                EncodePhysicalValueType(stream, req.EVTargetVoltage);
                // End of optional elements
                stream.WriteNBitUnsignedInteger(1, 0);  // Boundary/EE event
                return;
            }
        }
        
        /// <summary>
        /// Optional elements encoding - after RemainingTimeToBulkSoC 
        /// </summary>
        private static void EncodeOptionalElements282(BitOutputStreamExact stream, CurrentDemandReqType req)
        {
            // EVTargetVoltage is the only element left, so the event code is a single 0 bit.
            stream.WriteNBitUnsignedInteger(1, 0);  // Event structure for EVTargetVoltage
            EncodePhysicalValueType(stream, req.EVTargetVoltage);
            stream.WriteNBitUnsignedInteger(1, 0);  // Boundary/EE event
            return;
        }
        
        /// <summary>
        /// Encodes DC_EVStatusType exactly matching grammar structure
        /// Function: encode_iso2DC_EVStatusType
        /// </summary>
        private static void EncodeDC_EVStatusType(BitOutputStreamExact stream, DC_EVStatusType status)
        {
            // Event for EVReady
            stream.WriteNBitUnsignedInteger(1, 0);  // start element event 
            stream.WriteNBitUnsignedInteger(1, 0);  // fixed bit for DC_EVStatus
            stream.WriteNBitUnsignedInteger(1, status.EVReady ? 1 : 0);  // value from data

            // EVErrorCode
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            // The error code gets exactly 4 bits, so only values 0 to 15 fit. The stream's
            // handling of larger values decides what happens to them.
            stream.WriteNBitUnsignedInteger(4, status.EVErrorCode);  // value from data  
            
            // EVRESSSOC
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            // The state of charge gets 7 bits, which allows 0 to 127.
            stream.WriteNBitUnsignedInteger(7, status.EVRESSSOC);  // value from data
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
        }
        

        
        /// <summary>
        /// Exact port of C physical value encoding
        /// Function: encode_iso2PhysicalValueType
        /// </summary>
        private static void EncodePhysicalValueType(BitOutputStreamExact stream, PhysicalValueType value)
        {
            // Multiplier: 00 [encoded_value]
            stream.WriteNBitUnsignedInteger(1, 0);  // continuation control bit
            stream.WriteNBitUnsignedInteger(1, 0);  // first prefix bit  
            // Multiplier, Unit and Value must stay in this order, because the decoder reads them
            // back in the same sequence.
            stream.WriteNBitUnsignedInteger(3, value.Multiplier + 3);  // bounded -3..3, as Multiplier + 3
            
            // Unit encoding: 000 [3-bit unit] 000
            stream.WriteNBitUnsignedInteger(1, 0);  // END_ELEMENT Multiplier
            stream.WriteNBitUnsignedInteger(1, 0);  // START_ELEMENT Unit
            stream.WriteNBitUnsignedInteger(1, 0);  // CHARACTERS
            // The unit gets 3 bits, so only enum values 0 to 7 survive.
            stream.WriteNBitUnsignedInteger(3, (int)value.Unit);  // 3-bit enum value
            stream.WriteNBitUnsignedInteger(1, 0);  // continuation control bit
            stream.WriteNBitUnsignedInteger(1, 0);  // first prefix bit
            stream.WriteNBitUnsignedInteger(1, 0);  // second prefix bit

            // Value field: [encoded_value] 00
            EncodeInteger16(stream, value.Value);
            stream.WriteNBitUnsignedInteger(1, 0);  // first terminator bit
            stream.WriteNBitUnsignedInteger(1, 0);  // second terminator bit
        }
        
        /// <summary>
        /// Port of C encode_integer8 function
        /// Function: encode_iso2_Integer8 - applies -(enc+1) if negative
        /// </summary>
        private static void EncodeInteger8(BitOutputStreamExact stream, sbyte value)
        {
            // encode_iso2_Integer8: if value < 0, encodes as -(value + 1)
            if (value < 0)
            {
                stream.WriteNBitUnsignedInteger(1, 1); // Sign bit: 1 = negative 
                // Negative values are stored as -(v+1) behind a sign bit. For example, -3 becomes
                // sign 1 and magnitude 2, and -1 becomes sign 1 and magnitude 0.
                stream.WriteUnsignedInteger(-(value + 1));
            }
            else
            {
                stream.WriteNBitUnsignedInteger(1, 0); // Sign bit: 0 = positive/zero
                stream.WriteUnsignedInteger(value);
            }
        }
        
        /// <summary>
        /// Port of C encode_integer16 function
        /// Function: encode_iso2_Integer16 - applies -(enc+1) if negative
        /// </summary>
        private static void EncodeInteger16(BitOutputStreamExact stream, short value)
        {
            // encode_iso2_Integer16: if value < 0, encodes as -(value + 1)
            if (value < 0)
            {
                stream.WriteNBitUnsignedInteger(1, 1); // Sign bit: 1 = negative 
                // The same mapping is used here. For example, -100 is written as sign 1 and
                // magnitude 99.
                stream.WriteUnsignedInteger(-(value + 1));
            }
            else
            {
                stream.WriteNBitUnsignedInteger(1, 0); // Sign bit: 0 = positive/zero
                stream.WriteUnsignedInteger(value);
            }
        }
        
        /// <summary>
        /// Helper method to write bytes using EXI encoding
        /// </summary>
        private static void WriteBytes(BitOutputStreamExact stream, byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                stream.WriteNBitUnsignedInteger(8, b);
            }
        }
        
        /// <summary>
        /// Convert hex string to bytes
        /// </summary>
        private static byte[] ConvertHexStringToBytes(string hex)
        {
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Hex string must have even length");
                
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                // Each pair of hex digits becomes one byte, so "0A1B" turns into {0x0A, 0x1B}. A
                // digit that is not hex throws a FormatException.
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
        
        /// <summary>
        /// Encodes CurrentDemandResType exactly matching C implementation
        /// Function: encode_iso2CurrentDemandResType
        /// </summary>
        private static void EncodeCurrentDemandResType(BitOutputStreamExact stream, CurrentDemandResType res)
        {
            // ResponseCode
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            // The response code gets 5 bits, which allows enum values 0 to 31.
            stream.WriteNBitUnsignedInteger(5, (int)res.ResponseCode);
            
            // Event 0 and 0 signalise DC_EVSEStatus follows
            stream.WriteNBitUnsignedInteger(1, 0);  // Event 0 0
            stream.WriteNBitUnsignedInteger(1, 0);
            
            EncodeDC_EVSEStatusType(stream, res.DC_EVSEStatus);
            
            // EVSEPresentVoltage follows
            stream.WriteNBitUnsignedInteger(1, 0);
            EncodePhysicalValueType(stream, res.EVSEPresentVoltage);
            
            // EVSEPresentCurrent follows
            stream.WriteNBitUnsignedInteger(1, 0);
            EncodePhysicalValueType(stream, res.EVSEPresentCurrent);
            
            // EVSECurrentLimitAchieved follows
            stream.WriteNBitUnsignedInteger(1, 0);  // Event 0
            stream.WriteNBitUnsignedInteger(1, 0);
            
            // Value
            stream.WriteNBitUnsignedInteger(1, res.EVSECurrentLimitAchieved ? 1 : 0);
            
            // End of EVSECurrentLimitAchieved, EVSEVoltageLimitAchieved follows
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            
            // EVSEVoltageLimitAchieved value
            stream.WriteNBitUnsignedInteger(1, res.EVSEVoltageLimitAchieved ? 1 : 0);

            // End of EVSEVoltageLimitAchieved, EVSEPowerLimitAchieved follows
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);
            stream.WriteNBitUnsignedInteger(1, 0);

            // EVSEPowerLimitAchieved value
            stream.WriteNBitUnsignedInteger(1, res.EVSEPowerLimitAchieved ? 1 : 0);
            
            // Optional elements list follows
            stream.WriteNBitUnsignedInteger(1, 0);
            
            // Check which optional elements are used and encode them hierarchically
            EncodeCurrentDemandResOptionalElements(stream, res);
            
            // End of element CurrentDemandResType
            stream.WriteNBitUnsignedInteger(1, 0);
        }
        
        /// <summary>
        /// Encodes CurrentDemandRes optional elements with simplified sequential approach
        /// </summary>
        private static void EncodeCurrentDemandResOptionalElements(BitOutputStreamExact stream, CurrentDemandResType res)
        {
            // Check if we need the first optional element (voltage/current/power limits)
            bool needFirstOptional = (res.EVSEMaximumVoltageLimit_isUsed || res.EVSEMaximumCurrentLimit_isUsed || res.EVSEMaximumPowerLimit_isUsed);
            
            // The limits are written in the fixed order voltage, current, power, then EVSEID. The
            // grammar shrinks after each one: the event code counts from the first element still
            // open, in 3 bits while all four are, 2 bits while three or two are, 1 bit for EVSEID
            // alone.
            int open = 0, width = 3;
            if (needFirstOptional)
            {
                // First optional element encoding (VoltageLimit, CurrentLimit, PowerLimit structure)
                
                // Write voltage limit if used (event 0)
                if (res.EVSEMaximumVoltageLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(width, 0);  // Event 0: voltage limit
                    EncodePhysicalValueType(stream, res.EVSEMaximumVoltageLimit);
                    open = 1; width = 2;
                }
                
                // Write current limit if used
                if (res.EVSEMaximumCurrentLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(width, 1 - open);  // current limit
                    EncodePhysicalValueType(stream, res.EVSEMaximumCurrentLimit);
                    open = 2; width = 2;
                }
                
                // Write power limit if used
                if (res.EVSEMaximumPowerLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(width, 2 - open);  // power limit
                    EncodePhysicalValueType(stream, res.EVSEMaximumPowerLimit);
                    open = 3; width = 1;
                }
            }
            
            // Second optional element: EVSEID 
            stream.WriteNBitUnsignedInteger(width, 3 - open);  // EVSEID
            // EVSEID encoding: string table event + length + content
            EncodeString(stream, res.EVSEID);
            
            // Third optional element: SAScheduleTupleID
            stream.WriteNBitUnsignedInteger(8, res.SAScheduleTupleID - 1);  // Encoded as value - 1
            
            // Encode remaining optional elements using the decoded structure
            if (res.MeterInfo_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0);  // MeterInfo event
                EncodeMeterInfo(stream, res.MeterInfo);
            }
            
            // ReceiptRequired element: "START_ELEMENT ReceiptRequired" followed by boolean value
            // After MeterInfo only ReceiptRequired (0) and the end (1) are left.
            if (res.ReceiptRequired_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, res.MeterInfo_isUsed ? 0 : 1);   // ReceiptRequired - START_ELEMENT
                stream.WriteNBitUnsignedInteger(1, 0);   // Boolean content
                stream.WriteNBitUnsignedInteger(1, res.ReceiptRequired ? 1 : 0);   // Boolean value
                stream.WriteNBitUnsignedInteger(1, 0);   // Boolean terminator
            }
            else
            {
                // When ReceiptRequired is absent, the next code ends the optional list in place of
                // that element.
                stream.WriteNBitUnsignedInteger(2, res.MeterInfo_isUsed ? 1 : 2);  // Terminator
            }
        }
        
        /// <summary>
        /// Encodes DC_EVSEStatusType exactly matching C implementation
        /// Function: encode_iso2DC_EVSEStatusType
        /// </summary>
        private static void EncodeDC_EVSEStatusType(BitOutputStreamExact stream, DC_EVSEStatusType status)
        {
            // First element: NotificationMaxDelay
            stream.WriteNBitUnsignedInteger(1, 0);   // Event 0
            stream.WriteNBitUnsignedInteger(1, 0);   // Event 0 - indexed event 0  
            // NotificationMaxDelay takes a fixed 16 bits, which allows 0 to 65535.
            stream.WriteNBitUnsignedInteger(16, status.NotificationMaxDelay);
            
            // EVSENotification element: then enumeration value
            stream.WriteNBitUnsignedInteger(1, 0);   // End of NotificationMaxDelay
            stream.WriteNBitUnsignedInteger(1, 0);   // Event 0
            stream.WriteNBitUnsignedInteger(1, 0);   // Event 0 - indexed event 0
            stream.WriteNBitUnsignedInteger(2, (int)status.EVSENotification);  // Enum directly
            stream.WriteNBitUnsignedInteger(1, 0);   // Enum boundary bit
            
            // The isolation-status flag decides which event code comes first. Present writes 00
            // followed by 3 bits, and absent writes 01.
            if (status.EVSEIsolationStatus_isUsed)
            {
                // Optional element present: 00 + enumeration
                stream.WriteNBitUnsignedInteger(2, 0);   // 00 for present
                stream.WriteNBitUnsignedInteger(1, 0);
                stream.WriteNBitUnsignedInteger(3, (int)status.EVSEIsolationStatus);
                stream.WriteNBitUnsignedInteger(1, 0);   // Enum boundary bit
                
                // EVSEStatusCode + enumeration  
                stream.WriteNBitUnsignedInteger(1, 0);
                stream.WriteNBitUnsignedInteger(1, 0);
                stream.WriteNBitUnsignedInteger(4, (int)status.EVSEStatusCode);
                stream.WriteNBitUnsignedInteger(1, 0);   // Enum boundary bit
            }
            else
            {
                // Optional element absent: 01 (EVSEStatusCode follows)  
                stream.WriteNBitUnsignedInteger(2, 1);   // 01 for absent
                
                // EVSEStatusCode + enumeration
                stream.WriteNBitUnsignedInteger(1, 0);
                stream.WriteNBitUnsignedInteger(4, (int)status.EVSEStatusCode);
                stream.WriteNBitUnsignedInteger(1, 0);   // Enum boundary bit
            }
            
            // Final terminator: end of DC_EVSEStatusType
            stream.WriteNBitUnsignedInteger(1, 0);
        }
        
        /// <summary>
        /// Encodes a string using EXI format
        /// </summary>
        private static void EncodeString(BitOutputStreamExact stream, string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                // Empty string: event (1) + length 0, plus 2 as for every literal
                stream.WriteNBitUnsignedInteger(1, 0);  // String table event
                stream.WriteUnsignedInteger(2);        // Length 0 + 2
            }
            else
            {
                // The length counts UTF-8 bytes, not characters. For example, "é" has length 2.
                // It is written plus 2, since 0 and 1 stand for string table hits.
                byte[] strBytes = System.Text.Encoding.UTF8.GetBytes(str);
                stream.WriteNBitUnsignedInteger(1, 0);  // String table event
                stream.WriteUnsignedInteger(strBytes.Length + 2);
                WriteBytes(stream, strBytes);
            }
        }
        
        /// <summary>
        /// Encodes MeterInfoType structure
        /// </summary>
        private static void EncodeMeterInfo(BitOutputStreamExact stream, MeterInfoType meterInfo)
        {
            // MeterInfoType structure: EVSE meter information
            stream.WriteNBitUnsignedInteger(1, 0);  // MeterInfoType specific bit
            
            // MeterID (string)
            EncodeString(stream, meterInfo.MeterID);
            
            // Optional fields - encode in order according to EXI schema
            stream.WriteNBitUnsignedInteger(1, 0);  // Transition to optional fields
            
            // The grammar shrinks after each field: the event code counts from the first field
            // still open, in 3 bits while five or four choices are left (the end among them), 2
            // bits while three or two are, 1 bit for the end alone.
            int open = 0, width = 3;
            
            // MeterReading + terminator
            if (meterInfo.MeterReading != 0)
            {
                stream.WriteNBitUnsignedInteger(width, 0);   // MeterReading start event
                stream.WriteNBitUnsignedInteger(1, 0);   // Specific bit pattern
                stream.WriteUnsignedInteger((uint)meterInfo.MeterReading);
                stream.WriteNBitUnsignedInteger(1, 0);   // Terminator
                open = 1; width = 3;
            }
            
            // SigMeterReading + terminator 
            if (meterInfo.SigMeterReading != 0)
            {
                stream.WriteNBitUnsignedInteger(width, 1 - open);   // SigMeterReading event
                EncodeInteger8(stream, meterInfo.SigMeterReading);
                stream.WriteNBitUnsignedInteger(1, 0);   // Terminator
                open = 2; width = 2;
            }
            
            // MeterStatus (optional)
            if (!String.IsNullOrEmpty(meterInfo.MeterStatus))
            {
                stream.WriteNBitUnsignedInteger(width, 2 - open);  // MeterStatus event
                EncodeString(stream, meterInfo.MeterStatus);
                stream.WriteNBitUnsignedInteger(1, 0);   // Terminator after present field
                open = 3; width = 2;
            }
            
            // TMeter (optional timestamp)
            if (meterInfo.TMeter != 0)
            {
                stream.WriteNBitUnsignedInteger(width, 3 - open);  // TMeter event
                stream.WriteNBitUnsignedInteger(1, 0);
                EncodeInteger64(stream, meterInfo.TMeter);
                stream.WriteNBitUnsignedInteger(1, 0);   // Terminator after present field
                open = 4; width = 1;
            }
            
            // Termination of MeterInfoType
            stream.WriteNBitUnsignedInteger(width, 4 - open);  // End of MeterInfoType
        }
        
        /// <summary>
        /// Encodes 64-bit integer
        /// </summary>
        private static void EncodeInteger64(BitOutputStreamExact stream, long value)
        {
            if (value < 0)
            {
                stream.WriteNBitUnsignedInteger(1, 1); // Sign bit: 1 = negative 
                // Only the low 32 bits of the magnitude are kept by the uint cast, so values of
                // 2^32 or more lose their high bits.
                stream.WriteUnsignedInteger((uint)(-(value + 1)));
            }
            else
            {
                stream.WriteNBitUnsignedInteger(1, 0); // Sign bit: 0 = positive/zero
                stream.WriteUnsignedInteger((uint)value);
            }
        }
    }
}
