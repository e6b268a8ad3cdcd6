using System;
using System.Collections.Generic;
using System.Linq;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G;

/// <summary>
/// V2G Protocol constants (ISO 15118-2)
/// </summary>
public static class V2GProtocol
{
    // Ethernet constants
    public const ushort ETH_TYPE_IPV6 = 0x86DD;
    
    // IPv6 constants  
    public const byte IPV6_NEXT_HEADER_TCP = 0x06;
    
    // TCP constants
    public const ushort TCP_V2G_PORT = 0x3B0E; // 15118
    
    // V2GTP constants
    public const byte V2G_PROTOCOL_VERSION = 0x01;
    public const byte V2G_INV_PROTOCOL_VERSION = 0xFE;
    /// <summary>
    /// GetPayloadTypeName and ExtractEXIBody recognize only these two payload types.
    /// </summary>
    public const ushort V2G_PAYLOAD_ISO_DIN_SAP = 0x8001;
    public const ushort V2G_PAYLOAD_ISO2 = 0x8002;
    
    // EXI constants for V2G
    public const ushort EXI_START_PATTERN = 0x8098;
    
    /// <summary>
    /// Get V2GTP payload type name
    /// </summary>
    public static string GetPayloadTypeName(ushort payloadType)
    {
        return payloadType switch
        {
            V2G_PAYLOAD_ISO_DIN_SAP => "ISO 15118-2/DIN/SAP",
            V2G_PAYLOAD_ISO2 => "ISO 15118-20", 
            _ => "Unknown"
        };
    }
    
    /// <summary>
    /// Extract EXI body from complete V2G packet
    /// </summary>
    public static byte[] ExtractEXIBody(byte[] inputData)
    {
        // Input shorter than the 8-byte V2GTP header is returned as is, and null becomes an empty
        // array.
        if (inputData == null || inputData.Length < 8)
            return inputData ?? Array.Empty<byte>();
            
        // Look for V2GTP header first (Ethernet -> IPv6 -> TCP -> V2GTP -> EXI)
        for (int i = 0; i <= inputData.Length - 8; i++)
        {
            // Check for V2GTP signature: 0x01 0xFE followed by payload type
            if (inputData[i] == V2G_PROTOCOL_VERSION && 
                inputData[i + 1] == V2G_INV_PROTOCOL_VERSION)
            {
                // Check payload type
                ushort payloadType = (ushort)((inputData[i + 2] << 8) | inputData[i + 3]);
                // The first match wins. The 4-byte length field after the payload type is not
                // checked, so everything after the 8-byte header is returned, including any bytes
                // after the message.
                if (payloadType == V2G_PAYLOAD_ISO_DIN_SAP || 
                    payloadType == V2G_PAYLOAD_ISO2)
                {
                    // Extract EXI data (skip V2GTP header - 8 bytes total)
                    int exiStart = i + 8;
                    // Because the loop stops at Length - 8, exiStart is at most Length, so the
                    // copied body may be empty but its length is never negative.
                    byte[] exiData = new byte[inputData.Length - exiStart];
                    Array.Copy(inputData, exiStart, exiData, 0, exiData.Length);
                    return exiData;
                }
            }
        }
        
        // If no V2GTP header found, look for direct EXI data
        // Check for EXI start pattern (80 98)
        for (int i = 0; i <= inputData.Length - 2; i++)
        {
            // The fallback returns from the first 0x80 0x98 pair onward, which could also occur by
            // chance inside header bytes.
            ushort currentValue = (ushort)((inputData[i] << 8) | inputData[i + 1]);
            if (currentValue == EXI_START_PATTERN)
            {
                // Already at EXI data
                byte[] exiData = new byte[inputData.Length - i];
                Array.Copy(inputData, i, exiData, 0, exiData.Length);
                return exiData;
            }
        }
        
        // If no clear structure, return as-is
        return inputData;
    }
    
    /// <summary>
    /// Analyze V2G data structure
    /// </summary>
    public static PacketAnalysis AnalyzeDataStructure(byte[] data)
    {
        var analysis = new PacketAnalysis
        {
            TotalSize = data?.Length ?? 0,
            HasEthernetHeader = false,
            HasIPv6Header = false,
            HasTCPHeader = false,
            HasV2GTPHeader = false,
            V2GTPPayloadType = 0,
            EXIBodyOffset = 0,
            EXIBodyLength = 0
        };
        
        // Null and empty input return all fields at zero or false, with TotalSize 0.
        if (data == null || data.Length == 0)
            return analysis;
            
        int offset = 0;
        
        // Check for Ethernet frame
        if (data.Length >= 14)
        {
            // Bytes 12-13 of an Ethernet II frame are the EtherType; only IPv6 frames are treated
            // as having an Ethernet header.
            ushort etherType = (ushort)((data[12] << 8) | data[13]);
            if (etherType == ETH_TYPE_IPV6)
            {
                analysis.HasEthernetHeader = true;
                offset = 14;
            }
        }
        
        // Check for IPv6
        bool nextIsTcp = false;
        if (analysis.HasEthernetHeader && data.Length >= offset + 40)
        {
            byte version = (byte)((data[offset] >> 4) & 0x0F);
            // If the next header is not TCP, the offset stays on the IPv6 header, so the V2GTP
            // check then reads IPv6 bytes.
            if (version == 6)
            {
                analysis.HasIPv6Header = true;
                byte nextHeader = data[offset + 6];
                if (nextHeader == IPV6_NEXT_HEADER_TCP)
                {
                    offset += 40; // IPv6 header is 40 bytes
                    nextIsTcp = true;
                }
            }
        }
        
        // Check for TCP
        if (analysis.HasIPv6Header && data.Length >= offset + 20)
        {
            // The IPv6 next header marks TCP; the ports are not compared, since the charger sends
            // from its port and a session may use the TCP port announced in discovery.
            if (nextIsTcp)
            {
                analysis.HasTCPHeader = true;
                // The high nibble of byte 12 is the header length in 32-bit words; for example
                // 0x50 gives 5*4 = 20 bytes, and the largest value, 0xF0, gives 60.
                byte dataOffset = (byte)((data[offset + 12] >> 4) * 4);
                offset += dataOffset;
            }
        }
        
        // Check for V2G Transport Protocol
        if (data.Length >= offset + 8)
        {
            // V2GTP is looked for at the current offset even when no lower layers were found, so
            // raw V2GTP input is still recognized.
            if (data[offset] == V2G_PROTOCOL_VERSION && 
                data[offset + 1] == V2G_INV_PROTOCOL_VERSION)
            {
                analysis.HasV2GTPHeader = true;
                analysis.V2GTPPayloadType = (ushort)((data[offset + 2] << 8) | data[offset + 3]);
                offset += 8; // V2GTP header is 8 bytes
            }
        }
        
        // EXI body starts here
        analysis.EXIBodyOffset = offset;
        // The offset never goes past the length already checked, so Max only guards against a
        // negative length.
        analysis.EXIBodyLength = Math.Max(0, data.Length - offset);
        
        return analysis;
    }
}

/// <summary>
/// Packet structure analysis result
/// </summary>
public class PacketAnalysis
{
    public int TotalSize { get; set; }
    public bool HasEthernetHeader { get; set; }
    public bool HasIPv6Header { get; set; }
    public bool HasTCPHeader { get; set; }
    public bool HasV2GTPHeader { get; set; }
    public ushort V2GTPPayloadType { get; set; }
    public int EXIBodyOffset { get; set; }
    public int EXIBodyLength { get; set; }
    
    public string GetPayloadTypeName()
    {
        return V2GProtocol.GetPayloadTypeName(V2GTPPayloadType);
    }
    
    public override string ToString()
    {
        var layers = new List<string>();
        if (HasEthernetHeader) layers.Add("Ethernet");
        if (HasIPv6Header) layers.Add("IPv6");
        if (HasTCPHeader) layers.Add("TCP");
        if (HasV2GTPHeader) layers.Add($"V2GTP ({GetPayloadTypeName()})");
        
        // The layers are joined in order from outermost to innermost; with none found the string
        // reads "Raw data".
        string layerStr = layers.Count > 0 ? string.Join(" → ", layers) : "Raw data";
        return $"{layerStr} | EXI: {EXIBodyLength} bytes @ offset {EXIBodyOffset}";
    }
}
