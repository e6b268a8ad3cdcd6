namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Generic EXI header structure - exact port of exi_header_t
    /// EXI header structure exact adaptation from exiheader.h
    /// </summary>
    public class EXIHeaderExact
    {
        public bool HasCookie { get; set; }           // Instead of cookie presence flag
        public byte FormatVersion { get; set; }       // Instead of format version (0)
        public bool PreserveComments { get; set; }    // Instead of comment preservation option
        public bool PreservePIs { get; set; }         // Instead of PI preservation option
        public bool PreserveDTD { get; set; }         // Instead of DTD preservation option  
        public bool PreservePrefixes { get; set; }    // Instead of prefix preservation option
        
        public EXIHeaderExact()
        {
            HasCookie = false;
            FormatVersion = 0;
            PreserveComments = false;
            PreservePIs = false;
            PreserveDTD = false;
            PreservePrefixes = false;
        }
    }
    
    /// <summary>
    /// EXI document structure - exact port of exi_document_t
    /// EXI document structure exact adaptation from exitypes.h
    /// </summary>
    public class EXIDocumentExact
    {
        public EXIHeaderExact Header { get; set; }
        public BitstreamExact Body { get; set; }
        
        public EXIDocumentExact()
        {
            Header = new EXIHeaderExact();
        }
    }
    
    /// <summary>
    /// EXI grammar state - exact port of grammar_state_t
    /// EXI grammar decoder state exact adaptation from grammarstate.h
    /// </summary>
    public class EXIGrammarState
    {
        public int GrammarID { get; set; }            // Current grammar ID (GID)
        public int EventCode { get; set; }            // Current event code
        public int ElementStackSize { get; set; }     // Element stack size
        
        public EXIGrammarState()
        {
            GrammarID = 0;
            EventCode = 0;
            ElementStackSize = 0;
        }
    }
}
