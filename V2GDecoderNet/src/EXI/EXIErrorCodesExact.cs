/*
 * A smaller, separate set of result codes, where EXI_OK is 0 and each failure is a small negative
 * number from -1 to -8.
 */
namespace V2GDecoderNet.EXI
{
    public static class EXIErrorCodesExact
    {
        public const int EXI_OK = 0;
        public const int EXI_ERROR_UNEXPECTED_END_OF_STREAM = -1;
        public const int EXI_UNSUPPORTED_HEADER_COOKIE = -2;
        public const int EXI_UNSUPPORTED_HEADER_OPTIONS = -3;
        public const int EXI_ERROR_UNKNOWN_EVENT = -4;
        public const int EXI_ERROR_OUT_OF_BYTE_BUFFER = -5;
        public const int EXI_ERROR_OUT_OF_BOUNDS = -6;
        public const int EXI_ERROR_STRINGVALUES_NOT_SUPPORTED = -7;
        public const int EXI_ERROR_NOT_IMPLEMENTED_YET = -8;
    }
}
