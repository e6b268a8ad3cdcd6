/*
 * Kinds of EXI event, with implicit values in declared order from 0 for START_DOCUMENT through 21
 * for NAMESPACE_DECLARATION.
 */
namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Inserting or reordering members shifts those values for any code that stores them or casts
    /// them as integers.
    /// </summary>
    public enum EXIEvent
    {
        START_DOCUMENT,
        END_DOCUMENT,
        START_ELEMENT,
        START_ELEMENT_NS,
        START_ELEMENT_GENERIC,
        START_ELEMENT_GENERIC_UNDECLARED,
        END_ELEMENT,
        END_ELEMENT_UNDECLARED,
        CHARACTERS,
        CHARACTERS_GENERIC,
        ATTRIBUTE,
        ATTRIBUTE_NS,
        ATTRIBUTE_GENERIC,
        ATTRIBUTE_GENERIC_UNDECLARED,
        ATTRIBUTE_XSI_TYPE,
        ATTRIBUTE_XSI_NIL,
        SELF_CONTAINED,
        ENTITY_REFERENCE,
        COMMENT,
        PROCESSING_INSTRUCTION,
        DOCTYPE_DECLARATION,
        NAMESPACE_DECLARATION
    }
}
