/*
 * Contract for a typed, nullable parameter value that reports its ImpDataTypes kind and can write
 * itself to a BinaryWriter.
 */
using System.IO;

namespace irdbProvider.io
{
    public interface ImpVar
    {
        object getValue();
        ImpDataTypes getDataType();
        void Write(BinaryWriter writer);
        void setNull(bool isNull);
        bool isNull();
    }
}
