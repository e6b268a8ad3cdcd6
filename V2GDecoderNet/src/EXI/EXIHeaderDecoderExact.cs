using System;
using V2GDecoderNet.V2G;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI header decoder - exact port of C implementation from decoder/src/exi/exiheader.c
    /// Handles EXI header parsing according to EXI specification
    /// </summary>
    public static class EXIHeaderDecoderExact
    {
        /// <summary>
        /// Decodes EXI header from input stream
        /// Exact port of decode_exi_header() from exiheader.c
        /// </summary>
        public static int DecodeHeader(BitInputStreamExact stream, EXIHeaderExact header)
        {
            // The arguments are checked before anything is read, so a null argument throws instead
            // of returning an error code.
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (header == null)
                throw new ArgumentNullException(nameof(header));
            
            // According to C implementation: simple header is 0x80
            int result = stream.ReadBits(8);
            // A negative result from ReadBits means the stream ran out of data before 8 bits could
            // be read.
            if (result < 0)
                return EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM;
            
            byte headerByte = (byte)result;
            
            // Check for cookie "$\0"
            if (headerByte == 0x24) // '$'
            {
                return EXIErrorCodesExact.EXI_UNSUPPORTED_HEADER_COOKIE;
            }
            
            // Check format version and options
            // Bit 5 indicates that options follow
            if ((headerByte & 0x20) != 0)
            {
                return EXIErrorCodesExact.EXI_UNSUPPORTED_HEADER_OPTIONS;
            }
            
            // Extract format version (bits 1-4)
            header.FormatVersion = (byte)((headerByte & 0x1E) >> 1);
            
            // Check preserve options (bits 6-7)
            byte preserveBits = (byte)(headerByte & 0x03);
            
            // The two low bits always hold a value from 0 to 3, so every case is covered and no
            // default is needed.
            switch (preserveBits)
            {
                case 0: // 00: none
                    header.PreserveComments = false;
                    header.PreservePIs = false;
                    header.PreserveDTD = false;
                    header.PreservePrefixes = false;
                    break;
                    
                case 1: // 01: comments, PIs
                    header.PreserveComments = true;
                    header.PreservePIs = true;
                    header.PreserveDTD = false;
                    header.PreservePrefixes = false;
                    break;
                    
                case 2: // 10: DTD, prefixes
                    header.PreserveComments = false;
                    header.PreservePIs = false;
                    header.PreserveDTD = true;
                    header.PreservePrefixes = true;
                    break;
                    
                case 3: // 11: all
                    header.PreserveComments = true;
                    header.PreservePIs = true;
                    header.PreserveDTD = true;
                    header.PreservePrefixes = true;
                    break;
            }
            
            // For our V2G implementation, we don't use cookies
            header.HasCookie = false;
            
            return EXIErrorCodesExact.EXI_OK;
        }
    }
}
