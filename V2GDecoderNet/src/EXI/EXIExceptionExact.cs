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
                0 => "No error",
                -1 => "Unexpected end of stream",
                -2 => "EXI header cookie not supported",
                -3 => "EXI header options not supported", 
                -4 => "Unknown EXI event",
                -5 => "Output buffer overflow",
                -6 => "Index out of bounds",
                -7 => "String values not supported",
                -8 => "Feature not implemented",
                _ => $"Unknown error code: {errorCode}"
            };
        }
    }
}
