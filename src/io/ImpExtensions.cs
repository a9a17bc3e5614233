/*
 * Helpers for typed variables: a numeric test over ImpDataTypes, and the deserializer that turns
 * the tagged form written by ImpVariable.Write back into an ImpVariable of the matching type. Each
 * value starts with an Int32 type code. A code of 65536 or more marks a null; its real type is the
 * code minus 65536, and it carries no payload.
 */
namespace irdbProvider.io
{
  using System;
  using System.IO;
  
  public static class ImpExtensions
  {
    public static bool IsNumeric(this ImpDataTypes impDataType)
    {
      // This relies on enum order. Every member whose numeric value lies between INT32 and DOUBLE
      // counts as numeric, so reordering ImpDataTypes changes the answer.
      if ((impDataType >= ImpDataTypes.INT32 && impDataType <= ImpDataTypes.DOUBLE) || impDataType == ImpDataTypes.DECIMAL)
        return true;
      else
        return false;
    }
    
    public static ImpVar Read(BinaryReader reader)
    {
      int dataTypeNum = reader.ReadInt32();
      bool isNull = false;
      // Example: a null INT32 is stored as INT32's code plus 65536. Subtracting 65536 restores the
      // type, and nothing more is read.
      if (dataTypeNum >= 65536) //NULL is the non-null code plus 65536
      {
        dataTypeNum -= 65536;
        isNull = true;
      }
      // The cast accepts any integer, so a code outside the enum reaches the default branch and
      // throws.
      ImpDataTypes dataType = (ImpDataTypes) dataTypeNum;
      
      switch (dataType) {
        case ImpDataTypes.DOUBLE:
          ImpVariable<double> doubleVariable = new ImpVariable<double>();
          if (!isNull) {
            doubleVariable.value = reader.ReadDouble();
          } else {
            doubleVariable.setNull(true);
          }
          return doubleVariable;
        case ImpDataTypes.STRING:
          ImpVariable<string> stringVariable = new ImpVariable<string>();
          if (!isNull) {
            stringVariable.value = reader.ReadString();
          } else {
            stringVariable.setNull(true);
          }
          return stringVariable;
        case ImpDataTypes.BOOLEAN:
          ImpVariable<bool> booleanVariable = new ImpVariable<bool>();
          if (!isNull) {
            booleanVariable.value = reader.ReadBoolean();
          } else {
            booleanVariable.setNull(true);
          }
          return booleanVariable;
        case ImpDataTypes.DATETIME:
          ImpVariable<DateTime> dateVariable = new ImpVariable<DateTime>();
          if (!isNull) {
            // A DateTime travels as its ToBinary Int64, which FromBinary decodes including the
            // Kind.
            dateVariable.value = DateTime.FromBinary(reader.ReadInt64());
          } else {
            dateVariable.setNull(true);
          }
          return dateVariable;
        case ImpDataTypes.INT32:
          ImpVariable<int> intVariable = new ImpVariable<int>();
          if (!isNull) {
            intVariable.value = reader.ReadInt32();
          } else {
            intVariable.setNull(true);
          }
          return intVariable;
        case ImpDataTypes.INT64:
          ImpVariable<long> longVariable = new ImpVariable<long>();
          if (!isNull) {
            longVariable.value = reader.ReadInt64();
          } else {
            longVariable.setNull(true);
          }
          return longVariable;
        case ImpDataTypes.DECIMAL:
          ImpVariable<decimal> decimalVariable = new ImpVariable<decimal>();
          if (!isNull) {
            decimalVariable.value = reader.ReadDecimal();
          } else {
            decimalVariable.setNull(true);
          }
          return decimalVariable;
        default:
          // Any type code without a case ends up here, including codes that ImpVariable.Write
          // never emits.
          throw new Exception("Type not Implemented");
      }
    }
  }
}
