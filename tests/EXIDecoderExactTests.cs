/*
 * Round-trips CurrentDemandReq and CurrentDemandRes messages through EXIEncoderExact and
 * EXIDecoderExact and checks that each chosen set of optional elements comes back with the same
 * values and the same presence flags. The theories take presence from a string of letters, so one
 * method covers many grammar paths. Other cases set bits in sample bodies from Programs, or cut
 * one short, and require the exact EXIExceptionExact error code.
 */
using V2GDecoderNet.EXI;
using V2GDecoderNet.V2G;
using Xunit;

namespace V2GDecoderNet.Tests
{
    /// <summary>
    /// The decoder's rules: every optional-element path that the encoder writes reads back, and
    /// every malformed stream ends with its error code
    /// </summary>
    public class EXIDecoderExactTests
    {
        /// <summary>
        /// Encodes and then decodes in one step, so a mismatch between the two sides shows up as an
        /// exception or a wrong value.
        /// </summary>
        static V2GMessageExact RoundTrip(V2GMessageExact message) =>
            EXIDecoderExact.DecodeV2GMessage(EXI.EXIEncoderExact.EncodeV2GMessage(message));

        /// <summary>
        /// Compares the three fields as one tuple, so a failure reports all of them at once.
        /// </summary>
        static void AssertEqual(PhysicalValueType expected, PhysicalValueType actual) =>
            Assert.Equal((expected.Multiplier, expected.Unit, expected.Value), (actual.Multiplier, actual.Unit, actual.Value));

        // Each case takes another way through grammar states 275 to 282: V, C, P are the
        // EVMaximum voltage, current and power limits, B BulkChargingComplete, F and S
        // RemainingTimeToFullSoC and RemainingTimeToBulkSoC.
        [Theory]
        [InlineData("")]
        [InlineData("VCPBFS")]
        [InlineData("VPS")]
        [InlineData("VBF")]
        [InlineData("V")]
        [InlineData("CB")]
        [InlineData("C")]
        [InlineData("P")]
        [InlineData("B")]
        public void CurrentDemandReqOptionalElementPathsReadBack(string present)
        {
            // Values sit at the edges of their fields: EVErrorCode 11 in 4 bits, EVRESSSOC 100 in
            // 7 bits, multipliers of -3 and 3 within -3 to 4, and the two targets at
            // short.MinValue and short.MaxValue. Every optional value is filled in and only the
            // _isUsed flags vary, so the flags alone decide what is written.
            var req = new CurrentDemandReqType
            {
                DC_EVStatus = new DC_EVStatusType { EVReady = true, EVErrorCode = 11, EVRESSSOC = 100 },
                EVTargetCurrent = new PhysicalValueType(-3, UnitSymbolType.A, short.MinValue),
                EVMaximumVoltageLimit = new PhysicalValueType(1, UnitSymbolType.V, 500),
                EVMaximumVoltageLimit_isUsed = present.Contains('V'),
                EVMaximumCurrentLimit = new PhysicalValueType(-1, UnitSymbolType.A, -2),
                EVMaximumCurrentLimit_isUsed = present.Contains('C'),
                EVMaximumPowerLimit = new PhysicalValueType(3, UnitSymbolType.W, 50),
                EVMaximumPowerLimit_isUsed = present.Contains('P'),
                BulkChargingComplete = true,
                BulkChargingComplete_isUsed = present.Contains('B'),
                ChargingComplete = true,
                RemainingTimeToFullSoC = new PhysicalValueType(2, UnitSymbolType.s, 7),
                RemainingTimeToFullSoC_isUsed = present.Contains('F'),
                RemainingTimeToBulkSoC = new PhysicalValueType(0, UnitSymbolType.h, 1),
                RemainingTimeToBulkSoC_isUsed = present.Contains('S'),
                EVTargetVoltage = new PhysicalValueType(3, UnitSymbolType.V, short.MaxValue),
            };
            // The SessionID is uppercase hex, so the decoder's Convert.ToHexString output can
            // match it exactly.
            var message = new V2GMessageExact { SessionID = "00FF10AB" };
            message.Body.CurrentDemandReq = req;
            message.Body.CurrentDemandReq_isUsed = true;

            // For "VPS" the decoder reads the state codes 0 (V), then 1 (P in state 276), 1
            // (ChargingComplete in 278), 1 (S in 280) and 0 (EVTargetVoltage in 282).
            var decoded = RoundTrip(message);

            Assert.Equal("00FF10AB", decoded.SessionID);
            Assert.True(decoded.Body.CurrentDemandReq_isUsed);
            Assert.False(decoded.Body.CurrentDemandRes_isUsed);
            var actual = decoded.Body.CurrentDemandReq;
            Assert.Equal((true, 11, 100), (actual.DC_EVStatus.EVReady, actual.DC_EVStatus.EVErrorCode, actual.DC_EVStatus.EVRESSSOC));
            AssertEqual(req.EVTargetCurrent, actual.EVTargetCurrent);
            AssertEqual(req.EVTargetVoltage, actual.EVTargetVoltage);
            // The flags are rebuilt in the fixed order V, C, P, B, F, S, so each case string must
            // list its letters in that order.
            Assert.Equal(present, string.Concat(
                actual.EVMaximumVoltageLimit_isUsed ? "V" : "", actual.EVMaximumCurrentLimit_isUsed ? "C" : "",
                actual.EVMaximumPowerLimit_isUsed ? "P" : "", actual.BulkChargingComplete_isUsed ? "B" : "",
                actual.RemainingTimeToFullSoC_isUsed ? "F" : "", actual.RemainingTimeToBulkSoC_isUsed ? "S" : ""));
            if (present.Contains('V')) AssertEqual(req.EVMaximumVoltageLimit, actual.EVMaximumVoltageLimit);
            if (present.Contains('C')) AssertEqual(req.EVMaximumCurrentLimit, actual.EVMaximumCurrentLimit);
            if (present.Contains('P')) AssertEqual(req.EVMaximumPowerLimit, actual.EVMaximumPowerLimit);
            if (present.Contains('B')) Assert.True(actual.BulkChargingComplete);
            if (present.Contains('F')) AssertEqual(req.RemainingTimeToFullSoC, actual.RemainingTimeToFullSoC);
            if (present.Contains('S')) AssertEqual(req.RemainingTimeToBulkSoC, actual.RemainingTimeToBulkSoC);
            // ChargingComplete has no letter: the grammar makes it mandatory, so every path checks
            // it.
            Assert.True(actual.ChargingComplete_isUsed);
            Assert.True(actual.ChargingComplete);
        }

        // I is the DC_EVSEStatus isolation status, V, C, P the EVSEMaximum limits, M MeterInfo
        // with all its fields, m MeterInfo with MeterID alone, R ReceiptRequired.
        [Theory]
        [InlineData("")]
        [InlineData("IVCPMR")]
        [InlineData("VPm")]
        [InlineData("ICR")]
        public void CurrentDemandResOptionalElementPathsReadBack(string present)
        {
            // Values again sit at field edges: NotificationMaxDelay at ushort.MaxValue,
            // SAScheduleTupleID at 255, a negative present voltage, and an EVSEID containing '*'
            // characters. EVSEVoltageLimitAchieved is left at its default.
            var res = new CurrentDemandResType
            {
                ResponseCode = ResponseCodeType.FAILED_UnsupportedCertProtocol,
                DC_EVSEStatus = new DC_EVSEStatusType
                {
                    NotificationMaxDelay = ushort.MaxValue,
                    EVSENotification = EVSENotificationType.ReNegotiation,
                    EVSEIsolationStatus = IsolationLevelType.No_IMD,
                    EVSEIsolationStatus_isUsed = present.Contains('I'),
                    EVSEStatusCode = DC_EVSEStatusCodeType.EVSE_ChargingComplete,
                },
                EVSEPresentVoltage = new PhysicalValueType(-2, UnitSymbolType.V, -400),
                EVSEPresentCurrent = new PhysicalValueType(0, UnitSymbolType.A, 0),
                EVSECurrentLimitAchieved = true,
                EVSEPowerLimitAchieved = true,
                EVSEMaximumVoltageLimit = new PhysicalValueType(0, UnitSymbolType.V, 600),
                EVSEMaximumVoltageLimit_isUsed = present.Contains('V'),
                EVSEMaximumCurrentLimit = new PhysicalValueType(1, UnitSymbolType.A, 20),
                EVSEMaximumCurrentLimit_isUsed = present.Contains('C'),
                EVSEMaximumPowerLimit = new PhysicalValueType(3, UnitSymbolType.W, 150),
                EVSEMaximumPowerLimit_isUsed = present.Contains('P'),
                EVSEID = "DE*ABC*E1",
                SAScheduleTupleID = 255,
                MeterInfo = present.Contains('M')
                    ? new MeterInfoType { MeterID = "M1", MeterReading = 123456, SigMeterReading = -5, MeterStatus = "ok", TMeter = 1700000000 }
                    : new MeterInfoType { MeterID = "M2" },
                MeterInfo_isUsed = present.Contains('M') || present.Contains('m'),
                ReceiptRequired = true,
                ReceiptRequired_isUsed = present.Contains('R'),
            };
            var message = new V2GMessageExact { SessionID = "0102" };
            message.Body.CurrentDemandRes = res;
            message.Body.CurrentDemandRes_isUsed = true;

            // For "VPm" the decoder reads limit codes 0, then 1 in 2 bits, then 0 in 1 bit before
            // EVSEID; then MeterInfo code 0, code 4 inside it for the MeterID-only case, and 1 for
            // the end.
            var decoded = RoundTrip(message);

            Assert.True(decoded.Body.CurrentDemandRes_isUsed);
            Assert.False(decoded.Body.CurrentDemandReq_isUsed);
            var actual = decoded.Body.CurrentDemandRes;
            Assert.Equal(res.ResponseCode, actual.ResponseCode);
            var status = actual.DC_EVSEStatus;
            Assert.Equal((ushort.MaxValue, EVSENotificationType.ReNegotiation, DC_EVSEStatusCodeType.EVSE_ChargingComplete),
                (status.NotificationMaxDelay, status.EVSENotification, status.EVSEStatusCode));
            Assert.Equal(present.Contains('I'), status.EVSEIsolationStatus_isUsed);
            if (present.Contains('I')) Assert.Equal(IsolationLevelType.No_IMD, status.EVSEIsolationStatus);
            AssertEqual(res.EVSEPresentVoltage, actual.EVSEPresentVoltage);
            AssertEqual(res.EVSEPresentCurrent, actual.EVSEPresentCurrent);
            // The voltage flag is expected false because it was never set, so this tuple shows
            // that the three flags keep their own positions.
            Assert.Equal((true, false, true), (actual.EVSECurrentLimitAchieved, actual.EVSEVoltageLimitAchieved, actual.EVSEPowerLimitAchieved));
            Assert.Equal(present.Contains('V'), actual.EVSEMaximumVoltageLimit_isUsed);
            Assert.Equal(present.Contains('C'), actual.EVSEMaximumCurrentLimit_isUsed);
            Assert.Equal(present.Contains('P'), actual.EVSEMaximumPowerLimit_isUsed);
            if (present.Contains('V')) AssertEqual(res.EVSEMaximumVoltageLimit, actual.EVSEMaximumVoltageLimit);
            if (present.Contains('C')) AssertEqual(res.EVSEMaximumCurrentLimit, actual.EVSEMaximumCurrentLimit);
            if (present.Contains('P')) AssertEqual(res.EVSEMaximumPowerLimit, actual.EVSEMaximumPowerLimit);
            Assert.Equal(("DE*ABC*E1", (byte)255), (actual.EVSEID, actual.SAScheduleTupleID));
            Assert.Equal(res.MeterInfo_isUsed, actual.MeterInfo_isUsed);
            // In the m case the other MeterInfo fields are the defaults on both sides, so the
            // tuple comparison also checks that a MeterID-only MeterInfo reads nothing more.
            if (res.MeterInfo_isUsed)
            {
                var m = res.MeterInfo;
                Assert.Equal((m.MeterID, m.MeterReading, m.SigMeterReading, m.MeterStatus, m.TMeter),
                    (actual.MeterInfo.MeterID, actual.MeterInfo.MeterReading, actual.MeterInfo.SigMeterReading, actual.MeterInfo.MeterStatus, actual.MeterInfo.TMeter));
            }
            Assert.Equal(present.Contains('R'), actual.ReceiptRequired_isUsed);
            if (present.Contains('R')) Assert.True(actual.ReceiptRequired);
        }

        // Each case names a sample, a byte of its EXI body and the bits set in it.
        [Theory]
        [InlineData("header options", 1, 0, 0x20, EXIErrorCodesExact.EXI_UNSUPPORTED_HEADER_OPTIONS)]
        [InlineData("V2G_Message code", 1, 1, 0x7F, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        [InlineData("body code 15", 1, 12, 0x30, EXIErrorCodesExact.EXI_ERROR_NOT_IMPLEMENTED_YET)]
        [InlineData("state 275 code 7", 1, 19, 0x87, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        [InlineData("isolation status code 3", 5, 16, 0x04, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        [InlineData("limit code 7 where EVSEID is due", 5, 26, 0x02, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        [InlineData("ReceiptRequired code 3", 5, 30, 0x10, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        [InlineData("MeterInfo end code 7", 4, 58, 0x01, EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT)]
        public void MalformedStreamThrowsItsErrorCode(string what, int sample, int index, int bits, int errorCode)
        {
            // OR can only set bits, never clear them, so each case corrupts its sample by turning
            // bits on.
            byte[] body = Programs.SampleBody(sample);
            body[index] |= (byte)bits;

            var ex = Assert.Throws<EXIExceptionExact>(() => EXIDecoderExact.DecodeV2GMessage(body));
            // Assert.True with the case name makes a failure report which case broke, since the
            // expected and actual codes are plain integers.
            Assert.True(errorCode == ex.ErrorCode, what);
        }

        // The stream ends inside a variable-length integer, the SessionID length; ProgramTests
        // cut it in the header byte and in a fixed-width field.
        [Fact]
        public void StreamEndingInAVariableLengthIntegerThrowsUnexpectedEndOfStream()
        {
            // The range [..3] keeps the first three bytes of sample 1; the decoder raises this
            // code for such a cut in the exception filter of its ReadUnsignedInteger.
            var ex = Assert.Throws<EXIExceptionExact>(() => EXIDecoderExact.DecodeV2GMessage(Programs.SampleBody(1)[..3]));
            Assert.Equal(EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM, ex.ErrorCode);
        }
    }
}
