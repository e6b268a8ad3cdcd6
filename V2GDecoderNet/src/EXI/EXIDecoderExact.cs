/*
 * Turns an EXI bit stream into a V2GMessageExact whose body holds a CurrentDemandReq or a
 * CurrentDemandRes, and throws EXIExceptionExact on any bit pattern it does not expect.
 * DecodeV2GMessage checks the header and then walks the message from the top down. Every element
 * reader takes its own event codes and content from one shared BitInputStreamExact, so the calls
 * must run in exactly the order the encoder wrote them. Fixed event codes go through ReadCode,
 * which rejects any other value. Optional elements are picked by a numbered event code whose width
 * and meaning shift as earlier elements are passed. All reads go through ReadBits and
 * ReadUnsignedInteger, which report a stream that runs out as EXI_ERROR_UNEXPECTED_END_OF_STREAM.
 */
using System;
using System.Collections.Generic;
using System.Text;
using V2GDecoderNet.V2G;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI decoder for V2G messages, the mirror of EXIEncoderExact: each Decode* method reads the
    /// bits that its Encode* twin writes, in the same order
    /// </summary>
    public static class EXIDecoderExact
    {
        /// <summary>
        /// Decodes a complete V2G message with EXI header
        /// Twin of EXIEncoderExact.EncodeV2GMessage
        /// </summary>
        public static V2GMessageExact DecodeV2GMessage(byte[] exiData)
        {
            // One stream serves the whole message and each reader below advances it, so no step
            // may be read twice or skipped.
            var stream = new BitInputStreamExact(exiData);

            // The header decoder fills a throwaway EXIHeaderExact and only its status is used; a
            // status other than OK is thrown again with that same code, which the header-options
            // test expects.
            int result = EXIHeaderDecoderExact.DecodeHeader(stream, new EXIHeaderExact());
            if (result != EXIErrorCodesExact.EXI_OK)
                throw new EXIExceptionExact(result, EXIExceptionExact.GetErrorMessage(result));

            // The message element's event code is 7 bits wide and must be 76; any other value
            // fails as an unknown event.
            ReadCode(stream, 7, 76, "START_ELEMENT V2G_Message");

            var message = new V2GMessageExact();
            ReadCode(stream, 1, 0, "START_ELEMENT Header");
            // DecodeMessageHeader also reads the Header's END_ELEMENT, so the next bit is the
            // Body's start code.
            message.SessionID = DecodeMessageHeader(stream);

            ReadCode(stream, 1, 0, "START_ELEMENT Body");
            message.Body = DecodeBodyType(stream);

            // The last 1-bit code must be 0, and any bytes after it are not examined.
            ReadCode(stream, 1, 0, "END_DOCUMENT");
            return message;
        }

        /// <summary>
        /// Returns the SessionID as uppercase hex, the form ConvertHexStringToBytes reads
        /// </summary>
        private static string DecodeMessageHeader(BitInputStreamExact stream)
        {
            ReadCode(stream, 1, 0, "START_ELEMENT SessionID");
            ReadCode(stream, 1, 0, "CHARACTERS SessionID");
            // The length is an unsigned integer with no offset, unlike the plus 2 in DecodeString;
            // the SessionID "00FF10AB" is stored as length 4, then the bytes 0x00, 0xFF, 0x10 and
            // 0xAB, and is read back as that uppercase string.
            string sessionId = Convert.ToHexString(ReadBytes(stream, ReadUnsignedInteger(stream)));

            ReadCode(stream, 1, 0, "END_ELEMENT SessionID");
            // The Header's end is a 2-bit code that must be 2, the only code in the header wider
            // than one bit.
            ReadCode(stream, 2, 2, "END_ELEMENT Header");
            return sessionId;
        }

        private static BodyType DecodeBodyType(BitInputStreamExact stream)
        {
            var body = new BodyType();
            // The body choice is 6 bits, and only 13 and 14 are accepted; any other value, such as
            // 15, ends with EXI_ERROR_NOT_IMPLEMENTED_YET rather than an unknown-event error.
            int code = ReadBits(stream, 6);
            if (code == 13)
            {
                body.CurrentDemandReq = DecodeCurrentDemandReq(stream);
                body.CurrentDemandReq_isUsed = true;
            }
            else if (code == 14)
            {
                body.CurrentDemandRes = DecodeCurrentDemandResType(stream);
                body.CurrentDemandRes_isUsed = true;
            }
            else
            {
                throw new EXIExceptionExact(EXIErrorCodesExact.EXI_ERROR_NOT_IMPLEMENTED_YET,
                    $"Body event code {code} not supported. Currently supported: CurrentDemandReq (13), CurrentDemandRes (14)");
            }

            // Both element readers read their own END_ELEMENT, so this 1-bit code closes the Body
            // itself.
            ReadCode(stream, 1, 0, "END_ELEMENT Body");
            return body;
        }

        /// <summary>
        /// Reads one CurrentDemandReq from its DC_EVStatus event through its END_ELEMENT
        /// Twin of EXIEncoderExact.EncodeCurrentDemandReqType
        /// </summary>
        public static CurrentDemandReqType DecodeCurrentDemandReq(BitInputStreamExact stream)
        {
            var req = new CurrentDemandReqType();
            ReadCode(stream, 1, 0, "START_ELEMENT DC_EVStatus");
            req.DC_EVStatus = DecodeDC_EVStatusType(stream);

            ReadCode(stream, 1, 0, "START_ELEMENT EVTargetCurrent");
            req.EVTargetCurrent = DecodePhysicalValueType(stream);

            // The rest of the request, from the optional limits through EVTargetVoltage and the
            // closing END_ELEMENT, is read by a chain of calls that each state's choice starts;
            // when this call returns, the whole element has been read.
            DecodeOptionalElements275(stream, req);
            return req;
        }

        // Grammar states 275 to 282: each reads an event code as wide as its twin writes and hands
        // on to the element that the code selects.
        private static void DecodeOptionalElements275(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 3, "state 275", DecodeEVMaximumVoltageLimit, DecodeEVMaximumCurrentLimit,
                DecodeEVMaximumPowerLimit, DecodeBulkChargingComplete, DecodeChargingComplete);

        /// <summary>
        /// Each width follows the number of choices its state allows: 5 choices in state 275 and 4
        /// here take 3 bits, 3 or 2 choices take 2 bits, and a single choice takes 1 bit. Codes
        /// past the last choice are rejected in DecodeChoice.
        /// </summary>
        private static void DecodeOptionalElements276(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 3, "state 276", DecodeEVMaximumCurrentLimit, DecodeEVMaximumPowerLimit,
                DecodeBulkChargingComplete, DecodeChargingComplete);

        private static void DecodeOptionalElements277(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 2, "state 277", DecodeEVMaximumPowerLimit, DecodeBulkChargingComplete,
                DecodeChargingComplete);

        private static void DecodeOptionalElements278(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 2, "state 278", DecodeBulkChargingComplete, DecodeChargingComplete);

        /// <summary>
        /// ChargingComplete is the only choice in state 279, so every path passes through it and
        /// its 1-bit code must be 0.
        /// </summary>
        private static void DecodeOptionalElements279(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 1, "state 279", DecodeChargingComplete);

        /// <summary>
        /// Every state from here on includes EVTargetVoltage as its last choice, so every path ends
        /// there.
        /// </summary>
        private static void DecodeOptionalElements280(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 2, "state 280", DecodeRemainingTimeToFullSoC, DecodeRemainingTimeToBulkSoC,
                DecodeEVTargetVoltage);

        private static void DecodeOptionalElements281(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 2, "state 281", DecodeRemainingTimeToBulkSoC, DecodeEVTargetVoltage);

        private static void DecodeOptionalElements282(BitInputStreamExact stream, CurrentDemandReqType req) =>
            DecodeChoice(stream, req, 1, "state 282", DecodeEVTargetVoltage);

        /// <summary>
        /// The code indexes the choices array directly. In state 277, code 0 reads the power limit,
        /// 1 reads BulkChargingComplete and 2 reads ChargingComplete; code 3 fits in the 2 bits but
        /// lies past the array's end, so it throws before any choice runs.
        /// </summary>
        private static void DecodeChoice(BitInputStreamExact stream, CurrentDemandReqType req, int numBits, string state,
            params Action<BitInputStreamExact, CurrentDemandReqType>[] choices)
        {
            int code = ReadBits(stream, numBits);
            if (code >= choices.Length)
                throw UnknownEvent($"CurrentDemandReq {state} code 0 to {choices.Length - 1}", code);
            // The chosen reader moves on to the next state itself, so the call stack grows by one
            // level per element; at most eight element readers follow state 275.
            choices[code](stream, req);
        }

        private static void DecodeEVMaximumVoltageLimit(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            // The state code that chose this element stands for its START_ELEMENT, so the value
            // begins directly at the Multiplier.
            req.EVMaximumVoltageLimit = DecodePhysicalValueType(stream);
            req.EVMaximumVoltageLimit_isUsed = true;
            // Each element reader passes on to the state that follows its own element, so an
            // element can only be followed by elements listed after it; a voltage limit can never
            // be followed by another voltage limit.
            DecodeOptionalElements276(stream, req);
        }

        private static void DecodeEVMaximumCurrentLimit(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            req.EVMaximumCurrentLimit = DecodePhysicalValueType(stream);
            req.EVMaximumCurrentLimit_isUsed = true;
            DecodeOptionalElements277(stream, req);
        }

        private static void DecodeEVMaximumPowerLimit(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            req.EVMaximumPowerLimit = DecodePhysicalValueType(stream);
            req.EVMaximumPowerLimit_isUsed = true;
            DecodeOptionalElements278(stream, req);
        }

        private static void DecodeBulkChargingComplete(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            // A boolean's CHARACTERS and END_ELEMENT codes are read inside DecodeBoolean.
            req.BulkChargingComplete = DecodeBoolean(stream);
            req.BulkChargingComplete_isUsed = true;
            DecodeOptionalElements279(stream, req);
        }

        private static void DecodeChargingComplete(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            req.ChargingComplete = DecodeBoolean(stream);
            req.ChargingComplete_isUsed = true;
            // ChargingComplete leads to state 280, where only the two remaining-time values and
            // EVTargetVoltage may follow.
            DecodeOptionalElements280(stream, req);
        }

        private static void DecodeRemainingTimeToFullSoC(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            req.RemainingTimeToFullSoC = DecodePhysicalValueType(stream);
            req.RemainingTimeToFullSoC_isUsed = true;
            DecodeOptionalElements281(stream, req);
        }

        private static void DecodeRemainingTimeToBulkSoC(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            req.RemainingTimeToBulkSoC = DecodePhysicalValueType(stream);
            req.RemainingTimeToBulkSoC_isUsed = true;
            DecodeOptionalElements282(stream, req);
        }

        private static void DecodeEVTargetVoltage(BitInputStreamExact stream, CurrentDemandReqType req)
        {
            // EVTargetVoltage gets no _isUsed flag, because every path reads it and reading it
            // closes the element.
            req.EVTargetVoltage = DecodePhysicalValueType(stream);
            // The request's END_ELEMENT is read here rather than in DecodeCurrentDemandReq because
            // this is the one reader that every path ends in.
            ReadCode(stream, 1, 0, "END_ELEMENT CurrentDemandReq");
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodeDC_EVStatusType
        /// </summary>
        private static DC_EVStatusType DecodeDC_EVStatusType(BitInputStreamExact stream)
        {
            var status = new DC_EVStatusType();
            ReadCode(stream, 1, 0, "START_ELEMENT EVReady");
            ReadCode(stream, 1, 0, "CHARACTERS EVReady");
            // Each field is fixed codes around its content: START_ELEMENT, CHARACTERS, the value,
            // then END_ELEMENT. EVReady is one bit, and 1 means true.
            status.EVReady = ReadBits(stream, 1) == 1;

            ReadCode(stream, 1, 0, "END_ELEMENT EVReady");
            ReadCode(stream, 1, 0, "START_ELEMENT EVErrorCode");
            ReadCode(stream, 1, 0, "CHARACTERS EVErrorCode");
            // EVErrorCode takes 4 bits, so its values run from 0 to 15.
            status.EVErrorCode = ReadBits(stream, 4);

            ReadCode(stream, 1, 0, "END_ELEMENT EVErrorCode");
            ReadCode(stream, 1, 0, "START_ELEMENT EVRESSSOC");
            ReadCode(stream, 1, 0, "CHARACTERS EVRESSSOC");
            // EVRESSSOC takes 7 bits, so its values run from 0 to 127.
            status.EVRESSSOC = ReadBits(stream, 7);
            ReadCode(stream, 1, 0, "END_ELEMENT EVRESSSOC");
            // Two END_ELEMENT codes follow: one closes EVRESSSOC and one closes the status
            // element.
            ReadCode(stream, 1, 0, "END_ELEMENT DC_EVStatus");
            return status;
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodePhysicalValueType: Multiplier is 3 bits holding value + 3
        /// </summary>
        private static PhysicalValueType DecodePhysicalValueType(BitInputStreamExact stream)
        {
            var value = new PhysicalValueType();
            ReadCode(stream, 1, 0, "START_ELEMENT Multiplier");
            ReadCode(stream, 1, 0, "CHARACTERS Multiplier");
            // The 3 bits hold the multiplier plus 3, so it spans -3 to 4; a stored 0 gives -3 and
            // a stored 6 gives 3.
            value.Multiplier = (sbyte)(ReadBits(stream, 3) - 3);

            ReadCode(stream, 1, 0, "END_ELEMENT Multiplier");
            ReadCode(stream, 1, 0, "START_ELEMENT Unit");
            ReadCode(stream, 1, 0, "CHARACTERS Unit");
            // The 3-bit number becomes UnitSymbolType by a plain cast, so it keeps whatever value
            // from 0 to 7 was read.
            value.Unit = (UnitSymbolType)ReadBits(stream, 3);

            ReadCode(stream, 1, 0, "END_ELEMENT Unit");
            ReadCode(stream, 1, 0, "START_ELEMENT Value");
            ReadCode(stream, 1, 0, "CHARACTERS Value");
            // The signed integer is cast to short; -400 arrives as sign 1 and magnitude 399.
            value.Value = (short)DecodeSignedInteger(stream);
            ReadCode(stream, 1, 0, "END_ELEMENT Value");
            // This closing code belongs to the PhysicalValue element, so callers read only its
            // START_ELEMENT, or get it from a state code.
            ReadCode(stream, 1, 0, "END_ELEMENT PhysicalValue");
            return value;
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodeCurrentDemandResType
        /// </summary>
        private static CurrentDemandResType DecodeCurrentDemandResType(BitInputStreamExact stream)
        {
            var res = new CurrentDemandResType();
            ReadCode(stream, 1, 0, "START_ELEMENT ResponseCode");
            ReadCode(stream, 1, 0, "CHARACTERS ResponseCode");
            // ResponseCode is a 5-bit number cast to ResponseCodeType.
            res.ResponseCode = (ResponseCodeType)ReadBits(stream, 5);

            ReadCode(stream, 1, 0, "END_ELEMENT ResponseCode");
            ReadCode(stream, 1, 0, "START_ELEMENT DC_EVSEStatus");
            // DecodeDC_EVSEStatusType reads up to and including the status element's END_ELEMENT.
            res.DC_EVSEStatus = DecodeDC_EVSEStatusType(stream);

            ReadCode(stream, 1, 0, "START_ELEMENT EVSEPresentVoltage");
            res.EVSEPresentVoltage = DecodePhysicalValueType(stream);

            ReadCode(stream, 1, 0, "START_ELEMENT EVSEPresentCurrent");
            res.EVSEPresentCurrent = DecodePhysicalValueType(stream);

            ReadCode(stream, 1, 0, "START_ELEMENT EVSECurrentLimitAchieved");
            ReadCode(stream, 1, 0, "CHARACTERS EVSECurrentLimitAchieved");
            // The LimitAchieved flags are mandatory, so each has a fixed START_ELEMENT code before
            // the same CHARACTERS, bit and END_ELEMENT run that DecodeBoolean reads.
            res.EVSECurrentLimitAchieved = ReadBits(stream, 1) == 1;

            ReadCode(stream, 1, 0, "END_ELEMENT EVSECurrentLimitAchieved");
            ReadCode(stream, 1, 0, "START_ELEMENT EVSEVoltageLimitAchieved");
            ReadCode(stream, 1, 0, "CHARACTERS EVSEVoltageLimitAchieved");
            res.EVSEVoltageLimitAchieved = ReadBits(stream, 1) == 1;

            ReadCode(stream, 1, 0, "END_ELEMENT EVSEVoltageLimitAchieved");
            ReadCode(stream, 1, 0, "START_ELEMENT EVSEPowerLimitAchieved");
            ReadCode(stream, 1, 0, "CHARACTERS EVSEPowerLimitAchieved");
            res.EVSEPowerLimitAchieved = ReadBits(stream, 1) == 1;

            ReadCode(stream, 1, 0, "END_ELEMENT EVSEPowerLimitAchieved");
            // Everything from the optional limits through ReceiptRequired is read there, and the
            // 1-bit code after it closes CurrentDemandRes.
            DecodeCurrentDemandResOptionalElements(stream, res);

            ReadCode(stream, 1, 0, "END_ELEMENT CurrentDemandRes");
            return res;
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodeCurrentDemandResOptionalElements: the limits come in the
        /// order voltage, current, power, then EVSEID, SAScheduleTupleID, MeterInfo and
        /// ReceiptRequired. Each code counts from the first element still open, in as many bits
        /// as the encoder writes there.
        /// </summary>
        private static void DecodeCurrentDemandResOptionalElements(BitInputStreamExact stream, CurrentDemandResType res)
        {
            // open is the index of the first element still possible, and code minus open gives the
            // chosen element. For a voltage limit followed by a power limit: the 3-bit code 0
            // reads the voltage limit; the 2-bit code 1 equals 2 - 1, so the power limit follows;
            // then the 1-bit code 0 equals 3 - 3, so EVSEID comes next.
            int open = 0, width = 3;
            int code = ReadBits(stream, width);
            if (code == 0)
            {
                res.EVSEMaximumVoltageLimit = DecodePhysicalValueType(stream);
                res.EVSEMaximumVoltageLimit_isUsed = true;
                open = 1; width = 2;
                code = ReadBits(stream, width);
            }
            // A code that matches none of the checks keeps falling through unchanged, so a first
            // code of 3 skips all three limits and lands on EVSEID.
            if (code == 1 - open)
            {
                res.EVSEMaximumCurrentLimit = DecodePhysicalValueType(stream);
                res.EVSEMaximumCurrentLimit_isUsed = true;
                open = 2; width = 2;
                code = ReadBits(stream, width);
            }
            if (code == 2 - open)
            {
                res.EVSEMaximumPowerLimit = DecodePhysicalValueType(stream);
                res.EVSEMaximumPowerLimit_isUsed = true;
                open = 3; width = 1;
                code = ReadBits(stream, width);
            }
            // EVSEID is mandatory, so the code that remains must select it; values past it, such
            // as 4 to 7 in the first 3 bits, fail here.
            if (code != 3 - open)
                throw UnknownEvent($"EVSEID ({3 - open})", code);
            res.EVSEID = DecodeString(stream);

            // The 8 bits hold the ID minus 1: a stored 0 gives 1, and a stored 254 gives 255.
            res.SAScheduleTupleID = (byte)(ReadBits(stream, 8) + 1);

            // After MeterInfo, ReceiptRequired is 0 and the end 1
            open = 0;
            // The choice is 2 bits wide and codes 0, 1 and 2 are accepted; 3 is rejected below.
            code = ReadBits(stream, 2);
            if (code == 0)
            {
                // The MeterInfo event code stands for its START_ELEMENT, so DecodeMeterInfo begins
                // at the MeterID.
                res.MeterInfo = DecodeMeterInfo(stream);
                res.MeterInfo_isUsed = true;
                open = 1;
                code = ReadBits(stream, 2);
            }
            // After MeterInfo, the 2-bit codes 2 and 3 both fail, because only ReceiptRequired and
            // the end remain.
            if (code == 1 - open)
            {
                res.ReceiptRequired = DecodeBoolean(stream);
                res.ReceiptRequired_isUsed = true;
            }
            else if (code != 2 - open)
            {
                throw UnknownEvent($"ReceiptRequired ({1 - open}) or END ({2 - open})", code);
            }
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodeDC_EVSEStatusType
        /// </summary>
        private static DC_EVSEStatusType DecodeDC_EVSEStatusType(BitInputStreamExact stream)
        {
            var status = new DC_EVSEStatusType();
            ReadCode(stream, 1, 0, "START_ELEMENT NotificationMaxDelay");
            ReadCode(stream, 1, 0, "CHARACTERS NotificationMaxDelay");
            // NotificationMaxDelay uses a full 16 bits, so every ushort value up to 65535 reads
            // back.
            status.NotificationMaxDelay = (ushort)ReadBits(stream, 16);

            ReadCode(stream, 1, 0, "END_ELEMENT NotificationMaxDelay");
            ReadCode(stream, 1, 0, "START_ELEMENT EVSENotification");
            ReadCode(stream, 1, 0, "CHARACTERS EVSENotification");
            // EVSENotification is 2 bits cast to EVSENotificationType.
            status.EVSENotification = (EVSENotificationType)ReadBits(stream, 2);
            ReadCode(stream, 1, 0, "END_ELEMENT EVSENotification");

            // 0: EVSEIsolationStatus follows, 1: EVSEStatusCode follows directly
            int code = ReadBits(stream, 2);
            if (code == 0)
            {
                ReadCode(stream, 1, 0, "CHARACTERS EVSEIsolationStatus");
                status.EVSEIsolationStatus = (IsolationLevelType)ReadBits(stream, 3);
                status.EVSEIsolationStatus_isUsed = true;
                ReadCode(stream, 1, 0, "END_ELEMENT EVSEIsolationStatus");
                // On the code-1 path the 2-bit code itself served as the status code's
                // START_ELEMENT, so this fixed code is read only after an isolation status.
                ReadCode(stream, 1, 0, "START_ELEMENT EVSEStatusCode");
            }
            else if (code != 1)
            {
                // Codes 2 and 3 fit in the 2 bits but select no element.
                throw UnknownEvent("EVSEIsolationStatus (0) or EVSEStatusCode (1)", code);
            }

            // Both paths arrive here with the stream standing at the status code's CHARACTERS.
            ReadCode(stream, 1, 0, "CHARACTERS EVSEStatusCode");
            status.EVSEStatusCode = (DC_EVSEStatusCodeType)ReadBits(stream, 4);
            ReadCode(stream, 1, 0, "END_ELEMENT EVSEStatusCode");
            ReadCode(stream, 1, 0, "END_ELEMENT DC_EVSEStatus");
            return status;
        }

        /// <summary>
        /// Twin of EXIEncoderExact.EncodeMeterInfo: the optional fields come in the order
        /// MeterReading, SigMeterReading, MeterStatus, TMeter, then the end; each code counts from
        /// the first field still open, in as many bits as the encoder writes there
        /// </summary>
        private static MeterInfoType DecodeMeterInfo(BitInputStreamExact stream)
        {
            var meterInfo = new MeterInfoType();
            ReadCode(stream, 1, 0, "START_ELEMENT MeterID");
            // MeterID is mandatory and comes before the optional fields, with fixed codes around
            // its string.
            meterInfo.MeterID = DecodeString(stream);
            ReadCode(stream, 1, 0, "END_ELEMENT MeterID");

            // With nothing read yet, the 3 bits give 0 for MeterReading, 1 for SigMeterReading, 2
            // for MeterStatus, 3 for TMeter and 4 for the end; a MeterInfo holding only a MeterID
            // reads code 4 here and returns.
            int open = 0, width = 3;
            int code = ReadBits(stream, width);
            if (code == 0)
            {
                ReadCode(stream, 1, 0, "CHARACTERS MeterReading");
                meterInfo.MeterReading = (ulong)ReadUnsignedInteger(stream);
                ReadCode(stream, 1, 0, "END_ELEMENT MeterReading");
                // After MeterReading the width stays at 3 bits, though only codes 0 to 3 remain.
                open = 1; width = 3;
                code = ReadBits(stream, width);
            }
            if (code == 1 - open)
            {
                // SigMeterReading is read through DecodeSignedInteger with no CHARACTERS code
                // before it and is cast to sbyte; -5 arrives as sign 1 and magnitude 4.
                meterInfo.SigMeterReading = (sbyte)DecodeSignedInteger(stream);
                ReadCode(stream, 1, 0, "END_ELEMENT SigMeterReading");
                open = 2; width = 2;
                code = ReadBits(stream, width);
            }
            if (code == 2 - open)
            {
                // MeterStatus uses DecodeString, which reads its own CHARACTERS code.
                meterInfo.MeterStatus = DecodeString(stream);
                ReadCode(stream, 1, 0, "END_ELEMENT MeterStatus");
                open = 3; width = 2;
                code = ReadBits(stream, width);
            }
            if (code == 3 - open)
            {
                ReadCode(stream, 1, 0, "CHARACTERS TMeter");
                // TMeter keeps the full long value from DecodeSignedInteger.
                meterInfo.TMeter = DecodeSignedInteger(stream);
                ReadCode(stream, 1, 0, "END_ELEMENT TMeter");
                open = 4; width = 1;
                code = ReadBits(stream, width);
            }
            // The end code must be the one right after the last field read; any higher value
            // fails.
            if (code != 4 - open)
                throw UnknownEvent($"END_ELEMENT MeterInfo ({4 - open})", code);
            // Fields that are absent from the stream keep whatever new MeterInfoType gave them,
            // and no _isUsed flags are set in this method.
            return meterInfo;
        }

        /// <summary>
        /// Boolean content: CHARACTERS, the value bit, END_ELEMENT
        /// </summary>
        private static bool DecodeBoolean(BitInputStreamExact stream)
        {
            ReadCode(stream, 1, 0, "CHARACTERS boolean");
            bool value = ReadBits(stream, 1) == 1;
            ReadCode(stream, 1, 0, "END_ELEMENT boolean");
            return value;
        }

        /// <summary>
        /// Twin of EncodeString: CHARACTERS, the UTF-8 byte length plus 2, then the bytes
        /// </summary>
        private static string DecodeString(BitInputStreamExact stream)
        {
            ReadCode(stream, 1, 0, "CHARACTERS string");
            // The stored length is the UTF-8 byte count plus 2, so "ok" is stored as 4 followed by
            // two bytes; the count is in bytes, not characters.
            return Encoding.UTF8.GetString(ReadBytes(stream, ReadUnsignedInteger(stream) - 2));
        }

        /// <summary>
        /// Twin of EncodeInteger8, EncodeInteger16 and EncodeInteger64: a sign bit, then the
        /// magnitude, where a negative v is stored as -(v + 1)
        /// </summary>
        private static long DecodeSignedInteger(BitInputStreamExact stream)
        {
            bool isNegative = ReadBits(stream, 1) == 1;
            long magnitude = ReadUnsignedInteger(stream);
            // Negative values are offset by one so that zero has only one form: -1 is sign 1 with
            // magnitude 0, and -5 is sign 1 with magnitude 4.
            return isNegative ? -(magnitude + 1) : magnitude;
        }

        private static byte[] ReadBytes(BitInputStreamExact stream, long length)
        {
            // Each byte is read as an 8-bit field, so the bytes need not fall on byte boundaries;
            // a length of 0 or less gives an empty array.
            var bytes = new List<byte>();
            for (long i = 0; i < length; i++)
            {
                bytes.Add((byte)ReadBits(stream, 8));
            }
            return bytes.ToArray();
        }

        private static long ReadUnsignedInteger(BitInputStreamExact stream)
        {
            // The filter converts an InvalidOperationException only when the stream is exhausted;
            // one thrown while data remains passes through unchanged.
            try
            {
                return stream.ReadUnsignedInteger();
            }
            catch (InvalidOperationException ex) when (stream.IsEndOfStream)
            {
                throw new EXIExceptionExact(EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM,
                    EXIExceptionExact.GetErrorMessage(EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM), ex);
            }
        }

        private static int ReadBits(BitInputStreamExact stream, int numBits)
        {
            int value = stream.ReadNBitUnsignedInteger(numBits);
            // A negative result from the stream is taken to mean it ran out of bits.
            if (value < 0)
                throw new EXIExceptionExact(EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM,
                    EXIExceptionExact.GetErrorMessage(EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM));
            return value;
        }

        /// <summary>
        /// Reads a fixed event code that the encoder always writes and checks its value
        /// </summary>
        private static void ReadCode(BitInputStreamExact stream, int numBits, int expected, string name)
        {
            int code = ReadBits(stream, numBits);
            // With 1 bit and an expected 0, a set bit is the only failure.
            if (code != expected)
                throw UnknownEvent($"{name} ({expected})", code);
        }

        /// <summary>
        /// Callers throw the returned exception themselves, so it is raised where the failing event
        /// was read.
        /// </summary>
        private static EXIExceptionExact UnknownEvent(string expected, int code)
        {
            return new EXIExceptionExact(EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT,
                $"Unknown event code {code}, expected {expected}");
        }
    }
}
