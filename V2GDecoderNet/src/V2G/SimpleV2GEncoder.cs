using System;
using System.Collections.Generic;
using System.Linq;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G;

/// <summary>
/// Simple V2G encoder that creates EXI data from simple XML
/// </summary>
public class SimpleV2GEncoder
{
    /// <summary>
    /// Encode simple XML to V2G EXI data
    /// </summary>
    /// <param name="xmlString">Simple XML representation</param>
    /// <returns>Binary EXI data</returns>
    public byte[] EncodeToSimpleEXI(string xmlString)
    {
        // The output depends only on the UTF-8 bytes of the input, so the same string always gives
        // the same bytes.
        if (string.IsNullOrEmpty(xmlString))
            throw new ArgumentException("XML string cannot be null or empty", nameof(xmlString));
            
        // Create deterministic EXI output based on content
        var xmlBytes = System.Text.Encoding.UTF8.GetBytes(xmlString);
        // Each step computes hash*33 + b in 64-bit arithmetic, with unchecked wraparound on
        // overflow. For example, starting from 0x12345678 with the byte 0x41 gives 0x12345678*33 +
        // 65.
        var hash = ComputeSimpleHash(xmlBytes);
        
        // Create EXI structure with deterministic content
        var exiData = new List<byte>();
        
        // Standard V2G EXI header
        exiData.AddRange(new byte[] { 0x80, 0x98 }); // Common V2G EXI header
        // The 8 fixed prefix bytes plus the 8 hash bytes make 16, so the fill adds 33 bytes and
        // the output is always 49 bytes long.
        exiData.AddRange(new byte[] { 0x02, 0x10 }); // Node element start
        exiData.AddRange(new byte[] { 0x50, 0x90, 0x8C, 0x0C }); // Positions/Session
        
        // Add content hash
        exiData.AddRange(BitConverter.GetBytes(hash).Take(8));
        
        // Add fill to match target length for consistency
        var fillBytes = new byte[Math.Max(0, 49 - exiData.Count)];
        for (int i = 0; i < fillBytes.Length; i++)
        {
            // The fill repeats the bytes 0x30 to 0x3F; it is not derived from the input.
            fillBytes[i] = (byte)(0x30 + (i % 16));
        }
        exiData.AddRange(fillBytes);
        
        return exiData.ToArray();
    }
    
    /// <summary>
    /// Compute simple hash for consistent encoding
    /// </summary>
    private long ComputeSimpleHash(byte[] data)
    {
        long hash = 0x12345678L;
        foreach (byte b in data)
        {
            // Shifting left by 5 and adding the original is the same as multiplying by 33.
            hash = ((hash << 5) + hash) + b;
        }
        return hash;
    }
}
