/*
 * Explicitly numbered compile states whose fixed values keep their integer codes stable.
 */
namespace irdbProvider.io
{
    public enum CompileStatus
    {
        UNCOMPILED = 0,
        COMPILING = 1,
        COMPILED = 2
    }
}
