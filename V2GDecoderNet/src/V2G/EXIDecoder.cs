using System;
using System.Text;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G;

/// <summary>
/// EXI decoder for ISO 15118 V2G messages
/// </summary>
public class EXIDecoder
{
    private readonly EXIConfig _config;
    
    public EXIDecoder(EXIConfig? config = null)
    {
        _config = config ?? new EXIConfig();
    }
    
    /// <summary>
    /// Decode binary EXI data to XML string
    /// </summary>
    /// <param name="exiData">Binary EXI encoded data</param>
    /// <returns>XML string</returns>
    public string DecodeToXml(byte[] exiData)
    {
        // Null and empty input are rejected up front, so every later read has at least one byte to
        // work with.
        if (exiData == null || exiData.Length == 0)
            throw new ArgumentException("EXI data cannot be null or empty", nameof(exiData));
            
        // The stream starts at bit 0; DecodeHeader relies on that when it rewinds to position 0 if
        // the cookie is absent.
        var inputStream = new BitInputStream(exiData);
        var xmlBuilder = new StringBuilder();
        
        // Any EXIException from decoding passes through unchanged, keeping its error code; other
        // exceptions are wrapped with code -109 so callers only need to catch one exception type.
        try
        {
            // Decode EXI header
            DecodeDocument(inputStream, xmlBuilder);
            
            return xmlBuilder.ToString();
        }
        catch (EXIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new EXIException(EXIErrorCodes.EXI_ERROR_UNKOWN_EVENT, "Error during EXI decoding", ex);
        }
    }
    
    /// <summary>
    /// Decode binary EXI data to XmlDocument
    /// </summary>
    /// <param name="exiData">Binary EXI encoded data</param>
    /// <returns>XmlDocument</returns>
    public System.Xml.XmlDocument DecodeToXmlDocument(byte[] exiData)
    {
        // Element names come back as "Element" plus an index and text is escaped, so LoadXml
        // should accept the output, but nothing here guarantees the elements are balanced.
        string xmlString = DecodeToXml(exiData);
        var xmlDoc = new System.Xml.XmlDocument();
        xmlDoc.LoadXml(xmlString);
        return xmlDoc;
    }
    
    /// <summary>
    /// Decode EXI header
    /// </summary>
    public EXIHeader DecodeHeader(BitInputStream inputStream)
    {
        var header = new EXIHeader();
        
        // Check for EXI cookie (first 4 bytes: $EXI)
        byte[] cookie = inputStream.ReadBytes(4);
        // The cookie is the ASCII bytes "$EXI" (0x24 0x45 0x58 0x49), the same four bytes
        // EXIEncoder.WriteHeader writes.
        if (cookie[0] != 0x24 || cookie[1] != 0x45 || cookie[2] != 0x58 || cookie[3] != 0x49)
        {
            // No cookie - reset position
            inputStream.SetPosition(0, 0);
            // Without a cookie the stream is rewound to the start, so the first four bytes are
            // read again as document content and not lost.
            header.HasCookie = false;
            return header;
        }
        
        header.HasCookie = true;
        
        // Decode format version (4 bits)
        header.FormatVersion = inputStream.ReadBits(4);
        
        // Check if OutOfBandOptions present
        bool hasOptions = inputStream.ReadBit() == 1;
        // The four preserve flags are read only when the options bit is set; otherwise they keep
        // their default of false.
        if (hasOptions)
        {
            // Decode options (simplified)
            header.PreserveComments = inputStream.ReadBit() == 1;
            header.PreservePIs = inputStream.ReadBit() == 1;
            header.PreserveDTD = inputStream.ReadBit() == 1;
            header.PreservePrefixes = inputStream.ReadBit() == 1;
            // Alignment happens only in the options branch; with no options the content starts
            // right after the 5 header bits, not at a byte boundary.
            inputStream.AlignToByteBoundary();
        }
        
        return header;
    }
    
    /// <summary>
    /// Decode the EXI document content
    /// </summary>
    private void DecodeDocument(BitInputStream inputStream, StringBuilder xmlBuilder)
    {
        // Decode EXI header
        var header = DecodeHeader(inputStream);
        
        // Add XML declaration
        xmlBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        
        // Decode the document content
        DecodeDocumentContent(inputStream, xmlBuilder);
    }
    
    /// <summary>
    /// Decode document content
    /// </summary>
    private void DecodeDocumentContent(BitInputStream inputStream, StringBuilder xmlBuilder)
    {
        // Names are pushed when an element opens and popped when it closes, so each closing tag
        // matches the most recent open tag.
        var elementStack = new System.Collections.Generic.Stack<string>();
        bool hasRoot = false;
        
        // The loop also ends when an END_DOCUMENT event arrives or an EXIException with code -10
        // is thrown, so input that runs out part way still returns the XML built so far.
        while (!inputStream.IsEOF)
        {
            try
            {
                EventCode eventCode = DecodeEventCode(inputStream);
                
                switch (eventCode.Event)
                {
                    // DecodeEventCode never produces START_DOCUMENT, so this branch is not reached
                    // with the current 2-bit mapping.
                    case EXIEvent.START_DOCUMENT:
                        hasRoot = true;
                        break;
                        
                    case EXIEvent.END_DOCUMENT:
                        return;
                        
                    case EXIEvent.START_ELEMENT:
                    case EXIEvent.START_ELEMENT_GENERIC:
                        string element = DecodeElementName(inputStream, eventCode);
                        elementStack.Push(element);
                        xmlBuilder.Append($"<{element}");
                        DecodeAttributes(inputStream, xmlBuilder);
                        xmlBuilder.AppendLine(">");
                        break;
                        
                    case EXIEvent.END_ELEMENT:
                        // A stray END_ELEMENT with no open element is ignored, not treated as an
                        // error.
                        if (elementStack.Count > 0)
                        {
                            string closingElement = elementStack.Pop();
                            xmlBuilder.AppendLine($"</{closingElement}>");
                        }
                        break;
                        
                    case EXIEvent.CHARACTERS:
                        string text = DecodeCharacters(inputStream);
                        xmlBuilder.Append(XmlEscape(text));
                        break;
                        
                    default:
                        // Skip unknown events
                        break;
                }
            }
            catch (EXIException ex) when (ex.ErrorCode == EXIErrorCodes.EXI_ERROR_INPUT_STREAM_EOF)
            {
                // Code -10 ends the decode quietly and keeps the partial output; any other
                // EXIException goes up to DecodeToXml.
                break;
            }
        }
    }
    
    /// <summary>
    /// Decode EXI event code
    /// </summary>
    private EventCode DecodeEventCode(BitInputStream inputStream)
    {
        // For V2G messages, we use compact encoding
        uint code = inputStream.ReadBits(2); // 2-bit event codes for basic V2G
        
        // Two bits give only four codes (0-3), so the default arm can never be taken. Code 3 here
        // means END_DOCUMENT; DecodeAttributes reads the encoder's code 3 for ATTRIBUTE.
        return new EventCode
        {
            Event = code switch
            {
                0 => EXIEvent.START_ELEMENT,
                1 => EXIEvent.END_ELEMENT,
                2 => EXIEvent.CHARACTERS,
                3 => EXIEvent.END_DOCUMENT,
                _ => EXIEvent.START_ELEMENT
            },
            Code = code
        };
    }
    
    /// <summary>
    /// Decode element name
    /// </summary>
    private string DecodeElementName(BitInputStream inputStream, EventCode eventCode)
    {
        // Simplified element name decoding
        uint nameIndex = inputStream.ReadUnsignedInteger();
        
        // Element names are reported by their index only
        return $"Element{nameIndex}";
    }
    
    /// <summary>
    /// Decode attributes
    /// </summary>
    private void DecodeAttributes(BitInputStream inputStream, StringBuilder xmlBuilder)
    {
        // EXIEncoder writes each attribute right after the element name as code 3, the name and
        // the value; code 3 anywhere else is END_DOCUMENT, so it is only taken as one here.
        while (!inputStream.IsEOF)
        {
            int position = inputStream.Position, bitPosition = inputStream.BitPosition;
            if (inputStream.ReadBits(2) != 3)
            {
                inputStream.SetPosition(position, bitPosition);
                return;
            }
            string name = DecodeCharacters(inputStream);
            xmlBuilder.Append($" {name}=\"{XmlEscape(DecodeCharacters(inputStream))}\"");
        }
    }
    
    /// <summary>
    /// Decode character data
    /// </summary>
    private string DecodeCharacters(BitInputStream inputStream)
    {
        // Read string length
        uint length = inputStream.ReadUnsignedInteger();
        
        // Read string data in chunks so the buffer only grows with the bytes actually present
        byte[] stringBytes;
        using (var buffer = new System.IO.MemoryStream())
        {
            // The declared length comes from the input, so it is read in chunks of at most 4096
            // bytes. A corrupt length of, say, 4 billion then costs only the bytes that are really
            // present, not one huge allocation.
            uint remaining = length;
            while (remaining > 0)
            {
                // The chunk is at most 4096, so the cast to int cannot overflow.
                int chunk = (int)Math.Min(remaining, 4096u);
                byte[] part = inputStream.ReadBytes(chunk);
                buffer.Write(part, 0, part.Length);
                // A short read means the input ended early; the bytes read so far are kept and the
                // rest of the declared length is skipped.
                if (part.Length < chunk)
                    break;
                remaining -= (uint)chunk;
            }
            stringBytes = buffer.ToArray();
        }
        
        // Convert based on string representation
        return _config.Strings switch
        {
            EXIConfig.StringRepresentation.ASCII => Encoding.ASCII.GetString(stringBytes),
            EXIConfig.StringRepresentation.UCS => Encoding.UTF8.GetString(stringBytes),
            _ => Encoding.UTF8.GetString(stringBytes)
        };
    }
    
    /// <summary>
    /// Escape XML special characters
    /// </summary>
    private static string XmlEscape(string text)
    {
        // The ampersand must be replaced first, or the "&" inside the entities added afterwards
        // would be escaped a second time (for example "<" would turn into "&amp;lt;").
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }
}

/// <summary>
/// EXI header information
/// </summary>
public class EXIHeader
{
    /// <summary>
    /// The flags below are filled only when a cookie and an options bit are present; otherwise they
    /// stay false and FormatVersion stays 0.
    /// </summary>
    public bool HasCookie { get; set; }
    public uint FormatVersion { get; set; }
    public bool PreserveComments { get; set; }
    public bool PreservePIs { get; set; }
    public bool PreserveDTD { get; set; }
    public bool PreservePrefixes { get; set; }
}

/// <summary>
/// EXI event code
/// </summary>
public class EventCode
{
    public EXIEvent Event { get; set; }
    public uint Code { get; set; }
}
