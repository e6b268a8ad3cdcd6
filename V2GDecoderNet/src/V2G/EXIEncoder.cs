using System;
using System.Text;
using V2GDecoderNet.EXI;

namespace V2GDecoderNet.V2G;

/// <summary>
/// EXI encoder for ISO 15118 V2G messages
/// </summary>
public class EXIEncoder
{
    private readonly EXIConfig _config;
    
    public EXIEncoder(EXIConfig? config = null)
    {
        _config = config ?? new EXIConfig();
    }
    
    /// <summary>
    /// Encode XML string to binary EXI data
    /// </summary>
    /// <param name="xmlString">XML string to encode</param>
    /// <returns>Binary EXI encoded data</returns>
    public byte[] EncodeFromXml(string xmlString)
    {
        // A null or empty string is rejected before parsing; malformed XML throws from LoadXml
        // here, outside the try block below, so it is not wrapped as an EXIException.
        if (string.IsNullOrEmpty(xmlString))
            throw new ArgumentException("XML string cannot be null or empty", nameof(xmlString));
            
        // Parse XML to XmlDocument for easier processing
        var xmlDoc = new System.Xml.XmlDocument();
        xmlDoc.LoadXml(xmlString);
        
        return EncodeFromXmlDocument(xmlDoc);
    }
    
    /// <summary>
    /// Encode XmlDocument to binary EXI data
    /// </summary>
    /// <param name="xmlDoc">XmlDocument to encode</param>
    /// <returns>Binary EXI encoded data</returns>
    public byte[] EncodeFromXmlDocument(System.Xml.XmlDocument xmlDoc)
    {
        if (xmlDoc == null)
            throw new ArgumentNullException(nameof(xmlDoc));
            
        // 4096 is only the starting buffer size handed to the stream.
        var outputStream = new BitOutputStream(EXIConstants.BUFFER_SIZE);
        
        try
        {
            // Write EXI header
            WriteHeader(outputStream);
            
            // Encode document content
            EncodeDocument(xmlDoc, outputStream);
            
            // The output is cookie, 4-bit version 0, option bit 0, byte alignment, then the event
            // stream; DecodeHeader reads this without options and so does not align.
            return outputStream.ToArray();
        }
        catch (EXIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new EXIException(EXIErrorCodes.EXI_ERROR_UNKOWN_EVENT, "Error during EXI encoding", ex);
        }
    }
    
    /// <summary>
    /// Write EXI header
    /// </summary>
    private void WriteHeader(BitOutputStream outputStream)
    {
        // EXI Cookie "$EXI"
        outputStream.WriteBytes(new byte[] { 0x24, 0x45, 0x58, 0x49 });
        
        // Format version (4 bits) = 0
        outputStream.WriteBits(0, 4);
        
        // No out-of-band options
        outputStream.WriteBit(0);
        
        // Align to byte boundary for document content
        outputStream.AlignToByteBoundary();
    }
    
    /// <summary>
    /// Encode XML document
    /// </summary>
    private void EncodeDocument(System.Xml.XmlDocument xmlDoc, BitOutputStream outputStream)
    {
        // Write start document event
        WriteEventCode(outputStream, EXIEvent.START_DOCUMENT);
        
        // Write root element
        if (xmlDoc.DocumentElement != null)
        {
            // A document with no root element still produces a valid start/end pair with nothing
            // between them.
            EncodeElement(xmlDoc.DocumentElement, outputStream);
        }
        
        // Write end document event
        WriteEventCode(outputStream, EXIEvent.END_DOCUMENT);
    }
    
    /// <summary>
    /// Encode XML element
    /// </summary>
    private void EncodeElement(System.Xml.XmlElement element, BitOutputStream outputStream)
    {
        // Write start element event
        WriteEventCode(outputStream, EXIEvent.START_ELEMENT);
        
        // Write element name
        WriteElementName(outputStream, element.Name);
        
        // Encode attributes
        EncodeAttributes(element, outputStream);
        
        // Encode child content
        foreach (System.Xml.XmlNode child in element.ChildNodes)
        {
            // Nodes of other types, such as processing instructions and whitespace nodes, fall
            // through and are dropped without any output.
            switch (child.NodeType)
            {
                case System.Xml.XmlNodeType.Element:
                    EncodeElement((System.Xml.XmlElement)child, outputStream);
                    break;
                case System.Xml.XmlNodeType.Text:
                case System.Xml.XmlNodeType.CDATA:
                    // Text and CDATA both become CHARACTERS events, so the CDATA wrapper is lost
                    // and decoding returns plain escaped text.
                    EncodeTextContent(child.Value ?? string.Empty, outputStream);
                    break;
                case System.Xml.XmlNodeType.Comment:
                    // Comments are dropped whatever the configuration holds; the check changes
                    // nothing.
                    if (_config != null)
                    {
                        // Comments are not preserved
                    }
                    break;
            }
        }
        
        // Write end element event
        WriteEventCode(outputStream, EXIEvent.END_ELEMENT);
    }
    
    /// <summary>
    /// Encode element attributes
    /// </summary>
    private void EncodeAttributes(System.Xml.XmlElement element, BitOutputStream outputStream)
    {
        foreach (System.Xml.XmlAttribute attribute in element.Attributes)
        {
            // Write attribute event
            WriteEventCode(outputStream, EXIEvent.ATTRIBUTE);
            
            // Write attribute name
            WriteAttributeName(outputStream, attribute.Name);
            
            // Write attribute value
            WriteAttributeValue(outputStream, attribute.Value);
        }
    }
    
    /// <summary>
    /// Encode text content
    /// </summary>
    private void EncodeTextContent(string text, BitOutputStream outputStream)
    {
        // Empty text produces no event, so an element with empty content encodes the same as an
        // element with no content.
        if (!string.IsNullOrEmpty(text))
        {
            // Write characters event
            WriteEventCode(outputStream, EXIEvent.CHARACTERS);
            
            // Write text content
            WriteCharacters(outputStream, text);
        }
    }
    
    /// <summary>
    /// Write event code (simplified for V2G)
    /// </summary>
    private void WriteEventCode(BitOutputStream outputStream, EXIEvent eventType)
    {
        // For V2G messages, we use a simplified event encoding
        
        uint code = eventType switch
        {
            EXIEvent.START_DOCUMENT => 0,
            EXIEvent.START_ELEMENT => 0,
            EXIEvent.END_ELEMENT => 1,
            EXIEvent.CHARACTERS => 2,
            EXIEvent.ATTRIBUTE => 3,
            EXIEvent.END_DOCUMENT => 3,
            _ => 0
        };
        
        // START_DOCUMENT shares code 0 with START_ELEMENT, and ATTRIBUTE shares code 3 with
        // END_DOCUMENT; EXIDecoder tells them apart by place, reading 3 as an attribute only
        // right after an element name.
        outputStream.WriteBits(code, 2); // 2-bit event codes
    }
    
    /// <summary>
    /// Write element name
    /// </summary>
    private void WriteElementName(BitOutputStream outputStream, string name)
    {
        // Element names are written as length-prefixed UTF-8 strings
        
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        // The name is written as its UTF-8 byte count, not its character count, followed by those
        // bytes. For example "Body" writes 4 and then 4 bytes, whereas EXIDecoder reads a single
        // unsigned integer here as a name index.
        outputStream.WriteUnsignedInteger((uint)nameBytes.Length);
        outputStream.WriteBytes(nameBytes);
    }
    
    /// <summary>
    /// Write attribute name
    /// </summary>
    private void WriteAttributeName(BitOutputStream outputStream, string name)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        outputStream.WriteUnsignedInteger((uint)nameBytes.Length);
        outputStream.WriteBytes(nameBytes);
    }
    
    /// <summary>
    /// Write attribute value
    /// </summary>
    private void WriteAttributeValue(BitOutputStream outputStream, string value)
    {
        // A null value is written as length 0 with no bytes after it.
        byte[] valueBytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        outputStream.WriteUnsignedInteger((uint)valueBytes.Length);
        outputStream.WriteBytes(valueBytes);
    }
    
    /// <summary>
    /// Write character data
    /// </summary>
    private void WriteCharacters(BitOutputStream outputStream, string text)
    {
        // The encoding must match the one EXIDecoder.DecodeCharacters chooses for the same
        // setting; UCS and any other value both map to UTF-8.
        Encoding encoding = _config.Strings switch
        {
            EXIConfig.StringRepresentation.ASCII => Encoding.ASCII,
            EXIConfig.StringRepresentation.UCS => Encoding.UTF8,
            _ => Encoding.UTF8
        };
        
        // With ASCII, characters outside ASCII are replaced before the length is taken, so the
        // length counts the replaced bytes.
        byte[] textBytes = encoding.GetBytes(text);
        outputStream.WriteUnsignedInteger((uint)textBytes.Length);
        outputStream.WriteBytes(textBytes);
    }
}
