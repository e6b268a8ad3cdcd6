namespace V2GDecoderNet.V2G
{
    public static class Grammar
    {
        /// <summary>
        /// Grammar step numbers for CurrentDemandRes, running in element order from 317 to 332.
        /// Each step's number is the previous one plus one, so a decoder can advance by
        /// incrementing.
        /// </summary>
        public const int CurrentDemandRes_ResponseCode = 317;
        public const int CurrentDemandRes_DC_EVSEStatus = 318;
        public const int CurrentDemandRes_EVSEPresentVoltage = 319;
        public const int CurrentDemandRes_EVSEPresentCurrent = 320;
        public const int CurrentDemandRes_EVSECurrentLimitAchieved = 321;
        public const int CurrentDemandRes_EVSEVoltageLimitAchieved = 322;
        public const int CurrentDemandRes_EVSEPowerLimitAchieved = 323;
        /// <summary>
        /// Step where the decoder chooses among the optional limit elements that follow.
        /// </summary>
        public const int CurrentDemandRes_OptionalElements1 = 324;
        public const int CurrentDemandRes_EVSEMaximumVoltageLimit = 325;
        public const int CurrentDemandRes_EVSEMaximumCurrentLimit = 326;
        public const int CurrentDemandRes_EVSEMaximumPowerLimit = 327;
        public const int CurrentDemandRes_EVSEID = 328;
        public const int CurrentDemandRes_SAScheduleTupleID = 329;
        /// <summary>
        /// Second choice point, reached before the optional MeterInfo element.
        /// </summary>
        public const int CurrentDemandRes_OptionalElements2 = 330;
        public const int CurrentDemandRes_MeterInfo = 331;
        /// <summary>
        /// Final step, reached after all required and optional elements have been handled.
        /// </summary>
        public const int CurrentDemandRes_End = 332;
    }
}
