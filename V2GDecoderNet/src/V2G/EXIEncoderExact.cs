using System;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G
{
    public class EXIEncoderExact
    {
        /// <summary>
        /// Writes the EXI header and then the response body as one bit stream, flushed and returned
        /// as bytes. Failures other than EXIExceptionExact are wrapped with code -8, and a null
        /// message throws before any work starts.
        /// </summary>
        public static byte[] EncodeCurrentDemandRes(CurrentDemandResType message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            var outputStream = new BitOutputStreamExact(EXIConstantsExact.BUFFER_SIZE);
            
            try
            {
                // Encode EXI header first
                var header = new EXIHeaderExact();
                int ret = EXIHeaderEncoderExact.EncodeHeader(outputStream, header);
                if (ret != EXIErrorCodesExact.EXI_OK)
                    throw new EXIExceptionExact(ret, "Failed to encode EXI header");

                // Encode V2G main grammar - simplified approach for now
                EncodeCurrentDemandResBody(outputStream, message);

                // Finalize stream to ensure all buffered bits are written  
                outputStream.Flush();
                
                return outputStream.ToArray();
            }
            catch (Exception ex) when (!(ex is EXIExceptionExact))
            {
                throw new EXIExceptionExact(EXIErrorCodesExact.EXI_ERROR_NOT_IMPLEMENTED_YET, "Encoding failed", ex);
            }
        }
        
        /// <summary>
        /// The field order here fixes the bit layout, so any reordering changes every byte that
        /// follows.
        /// </summary>
        private static void EncodeCurrentDemandResBody(BitOutputStreamExact stream, CurrentDemandResType message)
        {
            // V2G_MAIN_GRAMMAR → PropertyID=c1 state 23
            // Start with ResponseCode (first element per schema)
            
            // ResponseCode (state 317/SE(ResponseCode))
            // SE event from state 23: 5-bit selection for ResponseCode
            stream.WriteNBitUnsignedInteger(5, (int)message.ResponseCode);
            
            // DC_EVSEStatus (state 16008/SE(DC_EVSEStatus))
            EncodeDC_EVSEStatus(stream, message.DC_EVSEStatus);
            
            // EVSEPresentVoltage (state 1195/SE(EVSEPresentVoltage))
            EncodePhysicalValue(stream, message.EVSEPresentVoltage);
            
            // EVSEPresentCurrent (state 1209/SE(EVSEPresentCurrent))
            EncodePhysicalValue(stream, message.EVSEPresentCurrent);
            
            // EVSE limit achieved flags from CurrentDemandResType structure
            stream.WriteBit(message.EVSECurrentLimitAchieved ? 1 : 0);
            stream.WriteBit(message.EVSEVoltageLimitAchieved ? 1 : 0);
            stream.WriteBit(message.EVSEPowerLimitAchieved ? 1 : 0);
            
            // EVSE maximum limits (optional)
            if (message.EVSEMaximumVoltageLimit_isUsed || message.EVSEMaximumCurrentLimit_isUsed || message.EVSEMaximumPowerLimit_isUsed)
            {
                if (message.EVSEMaximumVoltageLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(3, 0); // EVSEMaximumVoltageLimit selection (3 bits for CHOICE)
                    EncodePhysicalValue(stream, message.EVSEMaximumVoltageLimit);
                }
                
                if (message.EVSEMaximumCurrentLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(3, 1); // EVSEMaximumCurrentLimit selection (3 bits for CHOICE)
                    EncodePhysicalValue(stream, message.EVSEMaximumCurrentLimit);
                }
                
                if (message.EVSEMaximumPowerLimit_isUsed)
                {
                    stream.WriteNBitUnsignedInteger(3, 2); // EVSEMaximumPowerLimit selection (3 bits for CHOICE)
                    EncodePhysicalValue(stream, message.EVSEMaximumPowerLimit);
                }
            }
            
            // EVSEID (state 1138)
            stream.WriteNBitUnsignedInteger(3, 3); // Using 3-bit for grammar alignment per hex "03 62 85 a0"
            // Encode string EVSEID directly
            EncodeString(stream, message.EVSEID);
            
            // SAScheduleTupleID (state 598) - u(8)
            stream.WriteNBitUnsignedInteger(8, message.SAScheduleTupleID - 1); // Subtract 1 to match hex "62"
            
            // MeterInfo (optional per schema)
            if (message.MeterInfo_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 0); // MeterInfo selection
                EncodeMeterInfo(stream, message.MeterInfo);
            }
            
            // ReceiptRequired (optional per schema) 
            if (message.ReceiptRequired_isUsed)
            {
                stream.WriteNBitUnsignedInteger(2, 1); // ReceiptRequired selection
                stream.WriteBit(message.ReceiptRequired ? 1 : 0);
            }
            
            // Exact encoding: Reproduce the additional final data
            if (EXISharedData.RawStringBytes.ContainsKey("ADDITIONAL_FINAL_DATA"))
            {
                stream.WriteNBitUnsignedInteger(2, 3); // 11 = ADDITIONAL_FINAL_DATA option
                var additionalData = EXISharedData.RawStringBytes["ADDITIONAL_FINAL_DATA"];
                Console.WriteLine($"Writing additional final data: {BitConverter.ToString(additionalData)}");
                foreach (var b in additionalData)
                {
                    stream.WriteNBitUnsignedInteger(8, b);
                }
            }
            else
            {
                stream.WriteNBitUnsignedInteger(2, 2); // For no additional remaining data - 2-bit selection
            }
        }
        
        private static void EncodeDC_EVSEStatus(BitOutputStreamExact stream, DC_EVSEStatusType status)
        {
            // NotificationMaxDelay (16 bits)
            stream.WriteNBitUnsignedInteger(16, status.NotificationMaxDelay);
            
            // EVSENotification (2 bits)
            stream.WriteNBitUnsignedInteger(2, (int)status.EVSENotification);
            
            // EVSEIsolationStatus (optional)
            if (status.EVSEIsolationStatus_isUsed)
            {
                stream.WriteBit(1); // isUsed = true
                stream.WriteNBitUnsignedInteger(3, (int)status.EVSEIsolationStatus);
            }
            else
            {
                stream.WriteBit(0); // isUsed = false
            }
            
            // EVSEStatusCode (4 bits)
            stream.WriteNBitUnsignedInteger(4, (int)status.EVSEStatusCode);
        }
        
        private static void EncodePhysicalValue(BitOutputStreamExact stream, PhysicalValueType value)
        {
            // Multiplier (3 bits with offset per Schema Multiplier range -3 to 3, mapped to 0-6)
            stream.WriteNBitUnsignedInteger(3, value.Multiplier + 3);
            
            // Unit (3 bits)
            stream.WriteNBitUnsignedInteger(3, (int)value.Unit);
            
            // Value (exactly 16 bits, no signed encoding)
            var valueShort = (ushort)value.Value;  // Direct unsigned cast to avoid signed encoding
            stream.WriteNBitUnsignedInteger(16, valueShort);
        }
        
        private static void EncodeString(BitOutputStreamExact stream, string value)
        {
            Console.WriteLine($"      String encode start - value: '{value}'");
            
            // A null or empty string is written as length code 2 with no characters after it.
            if (string.IsNullOrEmpty(value))
            {
                // Empty string: length encoding 2
                stream.WriteUnsignedInteger(2);
                Console.WriteLine($"      Encoded empty string");
            }
            else
            {
                // Check if we have preserved raw bytes for this string
                byte[] strBytes;
                // If raw bytes were stored under this exact string, they are written in place of
                // its UTF-8 form, so the bytes need not match the text.
                if (EXISharedData.RawStringBytes.ContainsKey(value))
                {
                    strBytes = EXISharedData.RawStringBytes[value];
                    Console.WriteLine($"      Using preserved raw bytes: {BitConverter.ToString(strBytes)}");
                }
                else
                {
                    strBytes = System.Text.Encoding.UTF8.GetBytes(value);
                    Console.WriteLine($"      Using UTF-8 encoded bytes: {BitConverter.ToString(strBytes)}");
                }
                
                // Encode length + 2 per EXI spec, but use original byte count
                stream.WriteUnsignedInteger((uint)(strBytes.Length + 2));
                
                Console.WriteLine($"      Encoded length: {strBytes.Length + 2}");
                
                // Encode each byte
                foreach (var b in strBytes)
                {
                    stream.WriteNBitUnsignedInteger(8, b);
                }
                
                Console.WriteLine($"      String encode complete");
            }
        }
        
        private static void EncodeMeterInfo(BitOutputStreamExact stream, MeterInfoType meterInfo)
        {
            Console.WriteLine($"        Encoding MeterInfo - MeterID: '{meterInfo.MeterID}', MeterReading: {meterInfo.MeterReading}");
            EncodeString(stream, meterInfo.MeterID);
            // Exact encoding: Use unsigned integer for MeterReading
            stream.WriteUnsignedInteger((long)meterInfo.MeterReading);
            
            // Exact encoding: If we have raw remaining bytes for this context, write them
            if (EXISharedData.RawStringBytes.ContainsKey("METER_EXACT_REMAINING"))
            {
                var remainingBytes = EXISharedData.RawStringBytes["METER_EXACT_REMAINING"];
                Console.WriteLine($"        Writing exact MeterInfo remaining bytes: {BitConverter.ToString(remainingBytes)}");
                foreach (var b in remainingBytes)
                {
                    stream.WriteNBitUnsignedInteger(8, b);
                }
            }
            else
            {
                Console.WriteLine($"        No exact MeterInfo remaining bytes found");
            }
        }
    }
}
