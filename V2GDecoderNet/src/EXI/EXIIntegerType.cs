/*
 * Nine integer kinds, with implicit values 0 to 8 in declared order.
 */
namespace V2GDecoderNet.EXI
{
    public enum EXIIntegerType
    {
        UNSIGNED_INTEGER_8,
        UNSIGNED_INTEGER_16,
        UNSIGNED_INTEGER_32,
        UNSIGNED_INTEGER_64,
        INTEGER_8,
        INTEGER_16,
        INTEGER_32,
        INTEGER_64,
        UNSIGNED_INTEGER_BIG
    }
}
