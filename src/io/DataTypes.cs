/*
 * Column data type codes with explicit values, so inserting a member would not shift any existing
 * code; UNKNOWN and COMPOUND are ordinary members of the same numbering.
 */
namespace irdbProvider.io
{
    public enum DataTypes
    {
        STRING = 0,
        GUID = 1,
        INT32 = 2,
        INT16 = 3,
        BYTE = 4,
        BOOLEAN = 5,
        BYTE_ARRAY = 6,
        INT64 = 7,
        FLOAT = 8,
        SINGLE = 9,
        DOUBLE = 10,
        DATETIME = 11,
        DECIMAL = 12,
        UNKNOWN = 13,
        DECIMAL_TO_INT = 14,
        DECIMAL_TO_LONG = 15,
        DECIMAL_TO_DOUBLE = 16,
        DECIMAL_TO_DECIMAL = 17,
        SBYTE_TO_INT16 = 18,
        UINT16_TO_INT32 = 19,
        UINT32_TO_INT64 = 20,
        UINT64_TO_DECIMAL = 21,
        COMPOUND = 22
    }
}
