/*
 * Three string encodings, where ASCII is 0, UTF8 is 1 and UTF16 is 2.
 */
namespace V2GDecoderNet.EXI
{
    public enum EXIStringType
    {
        ASCII,
        UTF8,
        UTF16
    }
}
