/*
 * Seven unit symbols with values 0 to 6, so default(UnitSymbolType) is h.
 */
namespace V2GDecoderNet.V2G
{
    public enum UnitSymbolType
    {
        h,
        m,
        s,
        A,
        V,
        W,
        Wh
    }
}
