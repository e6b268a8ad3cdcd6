/*
 * Holds the in-memory form of a charging-loop exchange: numeric response and station status codes,
 * physical readings, and current-demand request and response classes wrapped in a body and a
 * message with a session identifier. Each constructor sets every property it declares and creates
 * new nested message objects, so two instances never share a nested object. Optional elements keep
 * their object allocated and mark presence with a matching _isUsed flag that starts false, so code
 * filling or reading a message must set or check the flag rather than test for null. Nothing here
 * reads or writes bytes; the classes only carry values.
 */
using System;

namespace V2GDecoderNet.V2G;

#region Enums

/// <summary>
/// Response code type (from XSD schema enums)
/// </summary>
public enum ResponseCodeType
{
    /// <summary>
    /// Values are explicit and consecutive from 0 to 34: the four OK variants take 0–3 and every
    /// FAILED variant is 4 or above. A plain cast between int and this enum depends on these
    /// numbers, so inserting or reordering members would shift them.
    /// </summary>
    OK = 0,
    OK_NewSessionEstablished = 1,
    OK_OldSessionJoined = 2,
    OK_CertificateExpiresSoon = 3,
    FAILED = 4,
    FAILED_SequenceError = 5,
    FAILED_ServiceIDInvalid = 6,
    FAILED_UnknownSession = 7,
    FAILED_ServiceSelectionInvalid = 8,
    FAILED_PaymentSelectionInvalid = 9,
    FAILED_CertificateExpired = 10,
    FAILED_SignatureError = 11,
    FAILED_NoCertificateAvailable = 12,
    FAILED_CertChainError = 13,
    FAILED_ChallengeInvalid = 14,
    FAILED_ContractCanceled = 15,
    FAILED_WrongChargeParameter = 16,
    FAILED_PowerDeliveryNotApplied = 17,
    FAILED_TariffSelectionInvalid = 18,
    FAILED_ChargingProfileInvalid = 19,
    FAILED_MeteringSignatureNotValid = 20,
    FAILED_WrongEnergyTransferType = 21,
    FAILED_ContactorError = 22,
    FAILED_CertificateNotAllowedAtThisEVSE = 23,
    FAILED_CertificateRevoked = 24,
    FAILED_NoChargeServiceSelected = 25,
    FAILED_TakeoverNotPossible = 26,
    FAILED_SAScheduleListInvalid = 27,
    FAILED_WrongAuthentication = 28,
    FAILED_SalesTariffInvalid = 29,
    FAILED_SalesTariffRequired = 30,
    FAILED_UnsupportedCertProtocol = 31,
    FAILED_CertificatesUpdateRequired = 32,
    FAILED_ChargingAlreadyAuthorized = 33,
    FAILED_NoValueCodeMatches = 34
}

/// <summary>
/// DC EVSE Status Code enumeration
/// </summary>
public enum DC_EVSEStatusCodeType
{
    /// <summary>
    /// Codes run from 0 to 7; a cast from an integer outside that range still succeeds in C# and
    /// yields an unnamed value, so callers converting raw numbers must check the range themselves.
    /// </summary>
    EVSE_NotReady = 0,
    EVSE_Ready = 1,
    EVSE_Shutdown = 2,
    EVSE_UtilityInterruptEvent = 3,
    EVSE_IsolationMonitoringActive = 4,
    EVSE_EmergencyShutdown = 5,
    EVSE_Malfunction = 6,
    EVSE_ChargingComplete = 7
}

#endregion

#region Data Type Classes

/// <summary>
/// Physical Value class (from XSD schema)
/// </summary>
public class PhysicalValueType
{
    /// <summary>
    /// Multiplier is an sbyte (−128..127) and Value a short (−32768..32767), so a reading is kept
    /// as an integer pair plus a unit, and callers converting from a floating-point number must fit
    /// it into these ranges.
    /// </summary>
    public sbyte Multiplier { get; set; }
    public UnitSymbolType Unit { get; set; }
    public short Value { get; set; }
    
    /// <summary>
    /// Zero with unit V is the value every physical field gets from the message constructors,
    /// including fields whose _isUsed flag is false.
    /// </summary>
    public PhysicalValueType()
    {
        Multiplier = 0;
        Unit = UnitSymbolType.V;
        Value = 0;
    }
    
    public PhysicalValueType(sbyte multiplier, UnitSymbolType unit, short value)
    {
        Multiplier = multiplier;
        Unit = unit;
        Value = value;
    }
}

/// <summary>
/// DC EVSE Status class (from XSD schema)
/// </summary>
public class DC_EVSEStatusType
{
    public ushort NotificationMaxDelay { get; set; }
    public EVSENotificationType EVSENotification { get; set; }
    public IsolationLevelType EVSEIsolationStatus { get; set; }
    /// <summary>
    /// EVSEIsolationStatus always holds a value, Invalid by default; only this flag says whether it
    /// belongs to the message.
    /// </summary>
    public bool EVSEIsolationStatus_isUsed { get; set; }
    public DC_EVSEStatusCodeType EVSEStatusCode { get; set; }
    
    public DC_EVSEStatusType()
    {
        NotificationMaxDelay = 0;
        EVSENotification = EVSENotificationType.None;
        EVSEIsolationStatus = IsolationLevelType.Invalid;
        EVSEIsolationStatus_isUsed = false;
        EVSEStatusCode = DC_EVSEStatusCodeType.EVSE_NotReady;
    }
}

/// <summary>
/// Meter Info class (from XSD schema)
/// </summary>
public class MeterInfoType
{
    /// <summary>
    /// Strings start empty rather than null; MeterReading, SigMeterReading and TMeter keep the
    /// language default of 0.
    /// </summary>
    public string MeterID { get; set; } = "";
    public ulong MeterReading { get; set; }
    public sbyte SigMeterReading { get; set; }
    public string MeterStatus { get; set; } = "";
    public long TMeter { get; set; }
    
    public MeterInfoType() { }
}

#endregion

#region Message Classes

/// <summary>
/// Current Demand Response message (from XSD schema)
/// </summary>
public class CurrentDemandResType
{
    public ResponseCodeType ResponseCode { get; set; }
    public DC_EVSEStatusType DC_EVSEStatus { get; set; }
    public PhysicalValueType EVSEPresentVoltage { get; set; }
    public PhysicalValueType EVSEPresentCurrent { get; set; }
    public bool EVSECurrentLimitAchieved { get; set; }
    public bool EVSEVoltageLimitAchieved { get; set; }
    public bool EVSEPowerLimitAchieved { get; set; }
    public PhysicalValueType EVSEMaximumVoltageLimit { get; set; }
    /// <summary>
    /// Each _isUsed flag pairs with the property just before it; that property is allocated even
    /// when unused, so a non-null limit does not mean the limit is present.
    /// </summary>
    public bool EVSEMaximumVoltageLimit_isUsed { get; set; }
    public PhysicalValueType EVSEMaximumCurrentLimit { get; set; }
    public bool EVSEMaximumCurrentLimit_isUsed { get; set; }
    public PhysicalValueType EVSEMaximumPowerLimit { get; set; }
    public bool EVSEMaximumPowerLimit_isUsed { get; set; }
    /// <summary>
    /// EVSEID and the three LimitAchieved booleans have no flag, so nothing here marks them
    /// optional.
    /// </summary>
    public string EVSEID { get; set; } = "";
    public byte SAScheduleTupleID { get; set; }
    public MeterInfoType MeterInfo { get; set; }
    public bool MeterInfo_isUsed { get; set; }
    public bool ReceiptRequired { get; set; }
    public bool ReceiptRequired_isUsed { get; set; }
    
    public CurrentDemandResType()
    {
        ResponseCode = ResponseCodeType.OK;
        DC_EVSEStatus = new DC_EVSEStatusType();
        EVSEPresentVoltage = new PhysicalValueType();
        EVSEPresentCurrent = new PhysicalValueType();
        EVSECurrentLimitAchieved = false;
        EVSEVoltageLimitAchieved = false;
        EVSEPowerLimitAchieved = false;
        EVSEMaximumVoltageLimit = new PhysicalValueType();
        EVSEMaximumVoltageLimit_isUsed = false;
        EVSEMaximumCurrentLimit = new PhysicalValueType();
        EVSEMaximumCurrentLimit_isUsed = false;
        EVSEMaximumPowerLimit = new PhysicalValueType();
        EVSEMaximumPowerLimit_isUsed = false;
        EVSEID = "";
        // SAScheduleTupleID defaults to 1, the only non-zero numeric default set in this
        // constructor; as a byte it holds 0–255.
        SAScheduleTupleID = 1;
        MeterInfo = new MeterInfoType();
        MeterInfo_isUsed = false;
        ReceiptRequired = false;
        ReceiptRequired_isUsed = false;
    }
}

/// <summary>
/// Current Demand Request message (from XSD schema)
/// </summary>
public class CurrentDemandReqType
{
    public DC_EVStatusType DC_EVStatus { get; set; }
    public PhysicalValueType EVTargetCurrent { get; set; }
    public PhysicalValueType EVMaximumVoltageLimit { get; set; }
    public bool EVMaximumVoltageLimit_isUsed { get; set; }
    public PhysicalValueType EVMaximumCurrentLimit { get; set; }
    public bool EVMaximumCurrentLimit_isUsed { get; set; }
    public PhysicalValueType EVMaximumPowerLimit { get; set; }
    public bool EVMaximumPowerLimit_isUsed { get; set; }
    public bool BulkChargingComplete { get; set; }
    public bool BulkChargingComplete_isUsed { get; set; }
    public bool ChargingComplete { get; set; }
    public bool ChargingComplete_isUsed { get; set; }
    public PhysicalValueType RemainingTimeToFullSoC { get; set; }
    public bool RemainingTimeToFullSoC_isUsed { get; set; }
    public PhysicalValueType RemainingTimeToBulkSoC { get; set; }
    public bool RemainingTimeToBulkSoC_isUsed { get; set; }
    /// <summary>
    /// EVTargetCurrent and EVTargetVoltage have no _isUsed flag, unlike the other physical values
    /// of the request.
    /// </summary>
    public PhysicalValueType EVTargetVoltage { get; set; }
    
    public CurrentDemandReqType()
    {
        DC_EVStatus = new DC_EVStatusType();
        EVTargetCurrent = new PhysicalValueType();
        EVMaximumVoltageLimit = new PhysicalValueType();
        EVMaximumVoltageLimit_isUsed = false;
        EVMaximumCurrentLimit = new PhysicalValueType();
        EVMaximumCurrentLimit_isUsed = false;
        EVMaximumPowerLimit = new PhysicalValueType();
        EVMaximumPowerLimit_isUsed = false;
        BulkChargingComplete = false;
        BulkChargingComplete_isUsed = false;
        ChargingComplete = false;
        ChargingComplete_isUsed = false;
        RemainingTimeToFullSoC = new PhysicalValueType();
        RemainingTimeToFullSoC_isUsed = false;
        RemainingTimeToBulkSoC = new PhysicalValueType();
        RemainingTimeToBulkSoC_isUsed = false;
        EVTargetVoltage = new PhysicalValueType();
    }
}

/// <summary>
/// DC EV Status class (from XSD schema)
/// </summary>
public class DC_EVStatusType
{
    /// <summary>
    /// EVErrorCode and EVRESSSOC are plain ints with no range check, so any value can be stored.
    /// </summary>
    public bool EVReady { get; set; }
    public int EVErrorCode { get; set; }
    public int EVRESSSOC { get; set; }
    
    public DC_EVStatusType()
    {
        EVReady = false;
        EVErrorCode = 0;
        EVRESSSOC = 0;
    }
}

/// <summary>
/// Message body (from XSD schema)
/// </summary>
public class BodyType
{
    /// <summary>
    /// Every body allocates both a request and a response; the two flags tell which one the message
    /// carries, and nothing here stops both or neither being set.
    /// </summary>
    public CurrentDemandReqType CurrentDemandReq { get; set; }
    public bool CurrentDemandReq_isUsed { get; set; }
    public CurrentDemandResType CurrentDemandRes { get; set; }
    public bool CurrentDemandRes_isUsed { get; set; }
    
    public BodyType()
    {
        CurrentDemandReq = new CurrentDemandReqType();
        CurrentDemandReq_isUsed = false;
        CurrentDemandRes = new CurrentDemandResType();
        CurrentDemandRes_isUsed = false;
    }
}

/// <summary>
/// V2G Message container
/// </summary>
public class V2GMessageExact
{
    public BodyType Body { get; set; }
    /// <summary>
    /// SessionID is kept as a string, empty by default, with no format or length check.
    /// </summary>
    public string SessionID { get; set; } = "";
    
    public V2GMessageExact()
    {
        Body = new BodyType();
    }
}

#endregion
