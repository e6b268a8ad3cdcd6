using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Exact port of EXI exception handling from C implementation
    /// Maps C error codes to appropriate .NET exceptions
    /// </summary>
    public class EXIExceptionExact : Exception
    {
        /// <summary>
        /// EXI error code from original C implementation
        /// </summary>
        public int ErrorCode { get; }
        
        /// <summary>
        /// Constructor with EXI error code and message
        /// </summary>
        public EXIExceptionExact(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
        
        /// <summary>
        /// Constructor with EXI error code, message, and inner exception
        /// </summary>
        public EXIExceptionExact(int errorCode, string message, Exception innerException) 
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
        
        /// <summary>
        /// Get human-readable error description for EXI error code
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            // These codes match the negative return values of the header decoder and encoder.
            return errorCode switch
            {
                EXIErrorCodesExact.EXI_OK => "No error",
                EXIErrorCodesExact.EXI_ERROR_UNEXPECTED_END_OF_STREAM => "Unexpected end of stream",
                EXIErrorCodesExact.EXI_UNSUPPORTED_HEADER_COOKIE => "EXI header cookie not supported",
                EXIErrorCodesExact.EXI_UNSUPPORTED_HEADER_OPTIONS => "EXI header options not supported", 
                EXIErrorCodesExact.EXI_ERROR_UNKNOWN_EVENT => "Unknown EXI event",
                EXIErrorCodesExact.EXI_ERROR_OUT_OF_BYTE_BUFFER => "Output buffer overflow",
                EXIErrorCodesExact.EXI_ERROR_OUT_OF_BOUNDS => "Index out of bounds",
                EXIErrorCodesExact.EXI_ERROR_STRINGVALUES_NOT_SUPPORTED => "String values not supported",
                EXIErrorCodesExact.EXI_ERROR_NOT_IMPLEMENTED_YET => "Feature not implemented",
                _ => $"Unknown error code: {errorCode}"
            };
        }
    }
}
