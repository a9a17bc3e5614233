/*
 * Explicitly numbered kinds of parameter value, one for each typed variable getIRDBParameters
 * builds.
 */
namespace irdbProvider.io
{
    public enum ImpDataTypes
    {
        STRING = 0,
        DATETIME = 1,
        INT32 = 2,
        INT64 = 3,
        DOUBLE = 4,
        BOOLEAN = 5,
        DECIMAL = 6
    }
}
