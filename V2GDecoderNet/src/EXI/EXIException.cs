using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI exception carrying an error code from EXIErrorCodes
    /// </summary>
    public class EXIException : Exception
    {
        /// <summary>
        /// EXI error code from EXIErrorCodes
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Constructor with EXI error code
        /// </summary>
        public EXIException(int errorCode) : base($"EXI error {errorCode}")
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructor with EXI error code, message, and inner exception
        /// </summary>
        public EXIException(int errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
