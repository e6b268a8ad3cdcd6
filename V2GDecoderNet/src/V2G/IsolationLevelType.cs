/*
 * Invalid is 0, so a default-initialized value reads as Invalid.
 */
namespace V2GDecoderNet.V2G
{
    public enum IsolationLevelType
    {
        Invalid,
        Valid,
        Warning,
        Fault,
        No_IMD
    }
}
