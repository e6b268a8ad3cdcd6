/*
 * Holds one static dictionary mapping string keys to byte arrays, shared process-wide.
 */
namespace V2GDecoderNet.V2G
{
    internal static class EXISharedData
    {
        public static readonly System.Collections.Generic.Dictionary<string, byte[]> RawStringBytes = new System.Collections.Generic.Dictionary<string, byte[]>();
    }
}
