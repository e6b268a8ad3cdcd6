/*
 * None is 0, so a default-initialized value reads as None.
 */
namespace V2GDecoderNet.V2G
{
    public enum EVSENotificationType
    {
        None,
        StopCharging,
        ReNegotiation
    }
}
