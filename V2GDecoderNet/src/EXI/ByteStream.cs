/*
 * Wraps file reads, file writes and hex conversion so that the file methods report results as
 * integer codes: 0 for success and an EXIErrorCodes value otherwise. Each file method catches
 * every exception and maps it to an output-file or input-handle code. The read methods set their
 * out parameters to an empty array and zero before doing anything, so callers see defined values
 * on every failure return. The hex helpers, unlike the file methods, throw ArgumentException on
 * malformed text.
 */
using System;
using System.IO;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Byte stream I/O utilities matching C version bytestream.c
    /// </summary>
    public static class ByteStream
    {
        /// <summary>
        /// Write bytes to file - C implementation equivalent
        /// </summary>
        public static int WriteBytesToFile(byte[] data, string filename)
        {
            try
            {
                // A null array gets the out-of-buffer code rather than the output-file code, so
                // callers can tell a missing payload from a failed write.
                if (data == null)
                    return EXIErrorCodes.EXI_ERROR_OUT_OF_BYTE_BUFFER;
                    
                if (string.IsNullOrEmpty(filename))
                    return EXIErrorCodes.EXI_ERROR_OUTPUT_FILE;
                    
                // WriteAllBytes creates the file or overwrites an existing one.
                File.WriteAllBytes(filename, data);
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return EXIErrorCodes.EXI_ERROR_OUTPUT_FILE;
            }
            catch (DirectoryNotFoundException)
            {
                return EXIErrorCodes.EXI_ERROR_OUTPUT_FILE;
            }
            catch (IOException)
            {
                return EXIErrorCodes.EXI_ERROR_OUTPUT_FILE;
            }
            catch
            {
                // Any exception not listed above also maps to the output-file code, so this method
                // does not throw.
                return EXIErrorCodes.EXI_ERROR_OUTPUT_FILE;
            }
        }

        /// <summary>
        /// Read bytes from file - C implementation equivalent with dynamic allocation
        /// </summary>
        public static int ReadBytesFromFile(string filename, out byte[] data, out int bytesRead)
        {
            // These are assigned before the try so that each early return and each catch leaves an
            // empty array and a zero count.
            data = Array.Empty<byte>();
            bytesRead = 0;
            
            try
            {
                if (string.IsNullOrEmpty(filename))
                    return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
                    
                // The file can still disappear between this check and the read; the
                // FileNotFoundException catch below then returns the same code.
                if (!File.Exists(filename))
                    return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
                    
                // Read all bytes dynamically (matching C's realloc logic)
                data = File.ReadAllBytes(filename);
                bytesRead = data.Length;
                
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (DirectoryNotFoundException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (FileNotFoundException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (IOException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
        }

        /// <summary>
        /// Read bytes from file with size limit check
        /// </summary>
        public static int ReadBytesFromFile(string filename, int maxSize, out byte[] data, out int bytesRead)
        {
            data = Array.Empty<byte>();
            bytesRead = 0;
            
            try
            {
                if (string.IsNullOrEmpty(filename))
                    return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
                    
                if (!File.Exists(filename))
                    return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
                
                // Check file size first (matching C logic)
                using var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                int fileSize = (int)fileStream.Length;
                
                // The size is checked before allocating, so an oversized file returns with data
                // still empty. A file of exactly maxSize is accepted; with maxSize 4096, a
                // 5000-byte file is rejected.
                if (fileSize > maxSize)
                    return EXIErrorCodes.EXI_ERROR_OUT_OF_BYTE_BUFFER; // File too big
                
                // Read file
                data = new byte[fileSize];
                // One Read call may fill fewer bytes than requested, so bytesRead reports the
                // count actually read and any unfilled tail of data stays zero.
                bytesRead = fileStream.Read(data, 0, fileSize);
                
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (DirectoryNotFoundException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (FileNotFoundException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch (IOException)
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
            catch
            {
                return EXIErrorCodes.EXI_ERROR_INPUT_FILE_HANDLE;
            }
        }

        /// <summary>
        /// Convert hex string to byte array (for testing)
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Null or empty input gives an empty array instead of an exception.
            if (string.IsNullOrEmpty(hex))
                return Array.Empty<byte>();
                
            // Remove spaces, dashes and colons
            hex = hex.Replace(" ", "").Replace("-", "").Replace(":", "");
            
            // Length is checked after the separators are stripped, so "0A-1B" passes with four
            // digits while "ABC" throws.
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Hex string must have even number of characters");
                
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each character pair becomes one byte, so "0A:FF" becomes "0AFF" and yields 0x0A
                // and 0xFF. The position in the error message counts characters of the stripped
                // string, not of the caller's original text.
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                    throw new ArgumentException($"Invalid hex characters at position {i * 2}");
            }
            
            return bytes;
        }

        /// <summary>
        /// Convert byte array to hex string
        /// </summary>
        public static string ByteArrayToHexString(byte[] data, bool uppercase = true)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
                
            // Each byte becomes two digits with no separator, so {0x0A, 0xFF} gives "0AFF", or
            // "0aff" in lowercase.
            string format = uppercase ? "X2" : "x2";
            return string.Concat(Array.ConvertAll(data, b => b.ToString(format)));
        }
    }
}
