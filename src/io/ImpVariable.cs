/*
 * Wraps a typed value with a null flag and writes it in the tagged binary form that
 * ImpExtensions.Read parses. The type tag comes from the runtime type of the stored value, not
 * from T. ImpVarUtil.declare adds default-valued variables of a chosen type to a shared dictionary
 * keyed by name.
 */
namespace irdbProvider.io
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  
  public class ImpVariable<T> : ImpVar
  {
    public T value;
    /// <summary>
    /// Assigning value directly leaves this flag unchanged. Only setValueRaw clears it.
    /// </summary>
    public bool isNullVar;
    
    public void setNull(bool isNull) {
      this.isNullVar = isNull;
    }
    
    public bool isNull() {
      return isNullVar;
    }
    
    public void setValueRaw(T value) {
      this.value = value;
      this.isNullVar = false;
    }
    
    public ImpVariable(T value) {
      this.value = value;
    }
    
    public ImpVariable() {
    }
    
    public object getValue() {
      return value;
    }
    
    /// <summary>
    /// The checks run on the stored value. A null reference matches none of them, and any type
    /// without a case, such as float, falls back to STRING.
    /// </summary>
    public ImpDataTypes getDataType() {
      if (value is string) {
        return ImpDataTypes.STRING;
      }
      if (value is DateTime) {
        return ImpDataTypes.DATETIME;
      }
      if (value is int) {
        return ImpDataTypes.INT32;
      }
      if (value is long) {
        return ImpDataTypes.INT64;
      }
      if (value is double) {
        return ImpDataTypes.DOUBLE;
      }
      if (value is bool) {
        return ImpDataTypes.BOOLEAN;
      }
      if (value is decimal) {
        return ImpDataTypes.DECIMAL;
      }
      return ImpDataTypes.STRING;
    }
    
    public void Write(BinaryWriter writer) {
      ImpDataTypes dataType = getDataType();
      // A null variable writes only its tag, 65536 plus the type code, with no payload. This is
      // the form ImpExtensions.Read expects.
      if (isNull()) {
        writer.Write(65536 + (int)dataType);
        return;
      }
      else {
        writer.Write((int)dataType);
      }
      switch (dataType) {
        case ImpDataTypes.DOUBLE:
          writer.Write((double)getValue());
          return;
        case ImpDataTypes.STRING:
          // Values of any unlisted type also land here. They are written as their ToString text,
          // so they read back as ImpVariable<string>.
          writer.Write(value.ToString());
          return;
        case ImpDataTypes.BOOLEAN:
          writer.Write((bool)getValue());
          return;
        case ImpDataTypes.DATETIME:
          writer.Write(((DateTime)getValue()).ToBinary());
          return;
        case ImpDataTypes.INT32:
          writer.Write((int)getValue());
          return;
        case ImpDataTypes.INT64:
          writer.Write((long)getValue());
          return;
        case ImpDataTypes.DECIMAL:
          writer.Write((decimal)getValue());
          return;
        default:
          throw new Exception("Type not Implemented");
      }
    }
  }
  
  public class ImpVarUtil
  {
    public static void declare(Dictionary<string, ImpVar> variables, string variableName, ImpDataTypes datatype)
    {
      // Each case stores a zero-like default. Dictionary.Add throws ArgumentException if
      // variableName has already been declared.
      switch (datatype)
      {
        case ImpDataTypes.STRING:
          ImpVariable<string> stringVariable = new ImpVariable<string>();
          stringVariable.value = "";
          variables.Add(variableName, stringVariable);
          break;

        case ImpDataTypes.INT32:
          ImpVariable<int> intVariable = new ImpVariable<int>();
          intVariable.value = 0;
          variables.Add(variableName, intVariable);
          break;

        case ImpDataTypes.INT64:
          ImpVariable<long> longVariable = new ImpVariable<long>();
          longVariable.value = 0;
          variables.Add(variableName, longVariable);
          break;

        case ImpDataTypes.DOUBLE:
          ImpVariable<double> doubleVariable = new ImpVariable<double>();
          doubleVariable.value = 0.0;
          variables.Add(variableName, doubleVariable);
          break;

        case ImpDataTypes.DECIMAL:
          ImpVariable<decimal> decimalVariable = new ImpVariable<decimal>();
          decimalVariable.value = 0;
          variables.Add(variableName, decimalVariable);
          break;

        case ImpDataTypes.DATETIME:
          ImpVariable<DateTime> dateVariable = new ImpVariable<DateTime>();
          // DateTime variables start at a fixed date rather than at DateTime.MinValue.
          dateVariable.value = new DateTime(1900, 1, 1);
          variables.Add(variableName, dateVariable);
          break;

        // BOOLEAN, and any type without a case, adds nothing to the dictionary, so a later lookup
        // of that name will not find it.
        case ImpDataTypes.BOOLEAN:
          break;
      }
    }
  }
}
