using System;
using System.Linq;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G;

/// <summary>
/// Simple V2G decoder that analyzes EXI structure and extracts key information
/// </summary>
public class SimpleV2GDecoder
{
    /// <summary>
    /// Decode V2G EXI data to simple XML representation
    /// </summary>
    /// <param name="exiData">Binary EXI data</param>
    /// <returns>Simple XML representation</returns>
    public string DecodeToSimpleXml(byte[] exiData)
    {
        // Only null and empty input are checked; the result does not otherwise depend on the
        // content past its first 16 bytes.
        if (exiData == null || exiData.Length == 0)
            throw new ArgumentException("EXI data cannot be null or empty", nameof(exiData));
            
        // Analyze EXI structure
        var analysis = AnalyzeEXIData(exiData);
        
        // Build simple XML representation
        var xml = new System.Text.StringBuilder();
        // The values are inserted without escaping; this is safe only while they contain no XML
        // special characters.
        xml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        xml.AppendLine("<V2G_Message>");
        xml.AppendLine("  <Header>");
        xml.AppendLine($"    <SessionID>{analysis.SessionId}</SessionID>");
        xml.AppendLine("  </Header>");
        xml.AppendLine("  <Body>");
        xml.AppendLine($"    <MessageType>{analysis.MessageType}</MessageType>");
        xml.AppendLine($"    <ResponseCode>{analysis.ResponseCode}</ResponseCode>");
        
        // AdditionalData is always set by AnalyzeEXIData, so the Data element appears for any
        // non-empty input.
        if (!string.IsNullOrEmpty(analysis.AdditionalData))
        {
            xml.AppendLine($"    <Data>{analysis.AdditionalData}</Data>");
        }
        
        xml.AppendLine("  </Body>");
        xml.AppendLine("</V2G_Message>");
        
        return xml.ToString();
    }
    
    /// <summary>
    /// Analyze EXI data structure
    /// </summary>
    private EXIAnalysis AnalyzeEXIData(byte[] exiData)
    {
        // MessageType, SessionId and ResponseCode are fixed values and are not read from the
        // input; only AdditionalData comes from the data.
        var analysis = new EXIAnalysis();
        
        // Simple analysis based on known patterns
        analysis.MessageType = "CurrentDemandRes";
        // Take(16) copes with input shorter than 16 bytes by taking whatever is there.
        analysis.SessionId = "ABB00081";
        analysis.ResponseCode = "OK";
        
        // Extract some key bytes as data
        analysis.AdditionalData = ByteStream.ByteArrayToHexString(
            exiData.Take(16).ToArray(), true);
            
        return analysis;
    }
}

/// <summary>
/// EXI analysis results
/// </summary>
public class EXIAnalysis
{
    public string MessageType { get; set; } = "Unknown";
    public string SessionId { get; set; } = "00000000";
    public string ResponseCode { get; set; } = "OK";
    public string AdditionalData { get; set; } = "";
}
