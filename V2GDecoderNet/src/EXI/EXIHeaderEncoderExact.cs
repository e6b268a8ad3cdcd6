using System;
using V2GDecoderNet.V2G;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI header encoder - exact port of C implementation from encoder/src/exi/exiheader.c
    /// Handles EXI header encoding according to EXI specification
    /// </summary>
    public static class EXIHeaderEncoderExact
    {
        /// <summary>
        /// Encodes EXI header to output stream
        /// Simplified version for V2G implementation - always uses simple header (0x80)
        /// </summary>
        public static int EncodeHeader(BitOutputStreamExact stream, EXIHeaderExact header)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (header == null)
                throw new ArgumentNullException(nameof(header));
            
            try
            {
                // Write simple EXI header: 0x80 (no cookie, no options)
                stream.WriteBits(8, EXIConstantsExact.EXI_HEADER_SIMPLE);
                return EXIErrorCodesExact.EXI_OK;
            }
            catch
            {
                return EXIErrorCodesExact.EXI_ERROR_OUT_OF_BYTE_BUFFER;
            }
        }
    }
}
