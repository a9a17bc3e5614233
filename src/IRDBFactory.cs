/*
 * Provides the ADO.NET factory for connections and commands, together with the parameter class,
 * the parameter collection and the CLR-to-DbType mapping. Parameters are added to
 * IRDBParameterCollection, which replaces an existing parameter of the same name, ignoring case,
 * instead of appending a second one. Each IRDBParameter either holds an explicit DbType or infers
 * one from its value through IRDBConvert.TypeToDbType. getIRDBParameters then turns the whole list
 * into a name-keyed dictionary of typed ImpVariable values, converting each value according to its
 * DbType and rejecting unsupported types and repeated names.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.Common;
using irdbProvider.io;


namespace irdbProvider
{
    public class IRDBFactory : DbProviderFactory
    {
        /// <summary>
        /// DbProviderFactories finds a provider factory through a public static field named
        /// Instance, so every caller shares this one object.
        /// </summary>
        public static readonly IRDBFactory Instance = new IRDBFactory();

        public override DbConnection CreateConnection()
        {
            return new IRDBConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new IRDBCommand();
        }

    }

    public class IRDBParameter : DbParameter
    {
        /// <summary>
        /// -1 is the not-set marker. While it holds, the DbType getter infers the type from the
        /// value. DbType members start at 0, so a stored type can never be mistaken for the marker.
        /// </summary>
        private int _dbType = -1;
        private object _objValue;
        private string _parameterName;

        public IRDBParameter()
        {
        }

        public IRDBParameter(string parameterName, DbType parameterType, int parameterSize, string sourceColumn)
        {
            this._parameterName = parameterName;
            // Setting DbType here fixes the type, so later changes to Value no longer change which
            // conversion getIRDBParameters applies.
            this.DbType = parameterType;
        }

        public IRDBParameter(string parameterName, DbType parameterType, int parameterSize)
        {
            this._parameterName = parameterName;
            this.DbType = parameterType;
        }

        public IRDBParameter(string parameterName, DbType parameterType)
        {
            this._parameterName = parameterName;
            this.DbType = parameterType;
        }

        public IRDBParameter(string parameterName, object value)
        {
            this._parameterName = parameterName;
            // No DbType is stored, so the type is inferred from the value each time it is read: a
            // value of 42 gives DbType.Int32, and null gives DbType.String.
            this._objValue = value;
        }

        #region DbParameter overrides
        public override DbType DbType
        {
            get
            {
                // Inference runs on every read, so replacing Value with a value of another type
                // changes the reported DbType until a type is set explicitly.
                if (_dbType == -1)
                {
                    if (_objValue != null && _objValue != System.DBNull.Value)
                        return IRDBConvert.TypeToDbType(_objValue.GetType());

                    // null and DBNull carry no type, so they default to String, and
                    // getIRDBParameters then builds a string variable flagged as null.
                    return DbType.String;
                }

                return (DbType)_dbType;
            }

            set
            {
                _dbType = (int)value;
            }
        }

        public override string ParameterName
        {
            get
            {
                return _parameterName;
            }

            set
            {
                _parameterName = value;
            }
        }

        public override object Value
        {
            get
            {
                return _objValue;
            }

            set
            {
                _objValue = value;
            }
        }

        /// <summary>
        /// Puts back the -1 marker, so DbType again follows the type of Value.
        /// </summary>
        public override void ResetDbType()
        {
            _dbType = -1;
        }

        public override DataRowVersion SourceVersion
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override bool SourceColumnNullMapping
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override string SourceColumn
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override int Size
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only nullable-false input parameters are modelled; assigning IsNullable or Direction
        /// throws.
        /// </summary>
        public override bool IsNullable {
            get { return false; }
            set { throw new System.NotImplementedException(); }
        }
        public override ParameterDirection Direction {
            get { return ParameterDirection.Input; }
            set { throw new System.NotImplementedException(); }
        }
        #endregion
    }

    /// <summary>
    /// Maps CLR types to DbType values for parameters that have no explicit DbType.
    /// </summary>
    public class IRDBConvert
    {
        // This table is indexed by TypeCode
        private static readonly DbType[] _typetodbtype =
	{
	        DbType.Object,   // Empty
            DbType.Binary,   // Object
            DbType.Object,   // DBNull
            DbType.Boolean,  // Boolean
            DbType.SByte,    // Char
            DbType.SByte,    // SByte
            DbType.Byte,     // Byte
            DbType.Int16,    // Int16
            DbType.UInt16,   // UInt16
            DbType.Int32,    // Int32
            DbType.UInt32,   // UInt32
            DbType.Int64,    // Int64
            DbType.UInt64,   // UInt64
            DbType.Single,   // Single
            DbType.Double,   // Double
            DbType.Decimal,  // Decimal
            DbType.DateTime, // DateTime
            DbType.Object,   // ?
	        DbType.String    // String
	    };

        internal static DbType TypeToDbType(System.Type typ)
        {
            System.TypeCode typcode = System.Type.GetTypeCode(typ);
            // TypeCode.Object is handled here because the table maps that code to Binary. byte[]
            // becomes Binary, Guid becomes Guid, and any other such type, for example a custom
            // class, becomes String.
            if (typcode == System.TypeCode.Object)
            {
                if (typ == typeof(byte[]))
                {
                    return System.Data.DbType.Binary;
                }

                if (typ == typeof(System.Guid))
                {
                    return System.Data.DbType.Guid;
                }

                return System.Data.DbType.String;
            }

            // The table has one entry for each TypeCode value from 0 to 18, so every code
            // GetTypeCode returns is in range. For example, int (code 9) maps to DbType.Int32,
            // DateTime (16) to DbType.DateTime and string (18) to DbType.String.
            return _typetodbtype[(int)typcode];
        }


    }

    /// <summary>
    /// Ordered list of parameters in which names match ignoring case through IndexOf; lookup,
    /// removal by name and replacement in Add all go through it.
    /// </summary>
    public class IRDBParameterCollection : DbParameterCollection
    {
        private List<IRDBParameter> _parameterList = new List<IRDBParameter>();

        public override bool IsSynchronized
        {
            get { return true; }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override object SyncRoot
        {
            get { return null; }
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            return _parameterList.GetEnumerator();
        }

        /// <summary>
        /// Each of these overloads builds the parameter and sends it through Add(IRDBParameter), so
        /// an existing parameter of the same name is replaced and the returned object is the one
        /// stored.
        /// </summary>
        public IRDBParameter Add(string parameterName, DbType parameterType, int parameterSize, string sourceColumn)
        {
            IRDBParameter p = new IRDBParameter(parameterName, parameterType, parameterSize, sourceColumn);
            Add(p);
            return p;
        }

        public IRDBParameter Add(string parameterName, DbType parameterType, int parameterSize)
        {
            IRDBParameter p = new IRDBParameter(parameterName, parameterType, parameterSize);
            Add(p);
            return p;
        }

        public IRDBParameter Add(string parameterName, DbType parameterType)
        {
            IRDBParameter p = new IRDBParameter(parameterName, parameterType);
            Add(p);
            return p;
        }

        public int Add(IRDBParameter parameter)
        {
            int index = -1;

            // Replace the parameter if it already exists
            if (!string.IsNullOrEmpty(parameter.ParameterName))
            {
                index = this.IndexOf(parameter.ParameterName);
            }

            if (index == -1)
            {
                index = _parameterList.Count;
                _parameterList.Add(parameter);
            }

            // For an appended parameter this writes the same object into the slot it already
            // holds; for an existing name it performs the replacement.
            SetParameter(index, parameter);

            return index;
        }

        public override int Add(object value)
        {
            // The cast throws InvalidCastException for anything that is not an IRDBParameter.
            return Add((IRDBParameter)value);
        }

        public IRDBParameter AddWithValue(string parameterName, object value)
        {
            IRDBParameter p = new IRDBParameter(parameterName, value);
            Add(p);
            return p;
        }

        /// <summary>
        /// Each element goes through Add, so names repeated within the array collapse into one slot
        /// holding the last of them.
        /// </summary>
        public void AddRange(IRDBParameter[] values)
        {
            int num = values.Length;
            for (int index = 0; index < num; index++)
            {
                Add(values[index]);
            }
        }

        public override void AddRange(System.Array values)
        {
            int num = values.Length;
            for (int index = 0; index < num; index++)
            {
                Add((IRDBParameter)values.GetValue(index));
            }
        }

        public override void Clear()
        {
            _parameterList.Clear();
        }

        public override bool Contains(string parameterName)
        {
            return (IndexOf(parameterName) != -1);
        }

        public override bool Contains(object value)
        {
            return _parameterList.Contains((IRDBParameter)value);
        }

        public override void CopyTo(System.Array array, int index)
        {
            throw new NotImplementedException();
        }

        public override int Count
        {
            get { return _parameterList.Count; }
        }

        public IRDBParameter this[string parameterName]
        {
            get
            {
                return (IRDBParameter)GetParameter(parameterName);
            }

            set
            {
                SetParameter(parameterName, value);
            }
        }

        public IRDBParameter this[int index]
        {
            get
            {
                return (IRDBParameter)GetParameter(index);
            }

            set
            {
                SetParameter(index, value);
            }
        }

        /// <summary>
        /// An unknown name gives index -1, which the list indexer rejects with
        /// ArgumentOutOfRangeException instead of returning null; removal and assignment by name
        /// behave the same way.
        /// </summary>
        protected override DbParameter GetParameter(string parameterName)
        {
            return GetParameter(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return _parameterList[index];
        }

        public override int IndexOf(string parameterName)
        {
            int cnt = this._parameterList.Count;
            for (int i = 0; i < cnt; ++i)
            {
                if (System.String.Compare(parameterName, _parameterList[i].ParameterName, StringComparison.OrdinalIgnoreCase) == 0)
                    return i;
            }
            return -1;
        }

        public override int IndexOf(object value)
        {
            return _parameterList.IndexOf((IRDBParameter)value);
        }

        /// <summary>
        /// Unlike Add, Insert does not look for an existing name, so it can put two parameters with
        /// the same name into the list.
        /// </summary>
        public override void Insert(int index, object value)
        {
            _parameterList.Insert(index, (IRDBParameter)value);
        }

        public override void Remove(object value)
        {
            _parameterList.Remove((IRDBParameter)value);
        }

        public override void RemoveAt(string parameterName)
        {
            RemoveAt(IndexOf(parameterName));
        }

        public override void RemoveAt(int index)
        {
            _parameterList.RemoveAt(index);
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            SetParameter(IndexOf(parameterName), value);
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            // Replaces the slot without checking the new parameter's name against the others.
            _parameterList[index] = (IRDBParameter)value;
        }

        internal void Unbind()
        {
        }

        /// <summary>
        /// Converts every parameter, in list order, into a typed ImpVariable keyed by name, with
        /// keys matched ignoring case to agree with IndexOf. The DbType, which may be inferred from
        /// the value, chooses the conversion, and null or DBNull always yields a variable flagged
        /// as null. A DbType outside the handled groups, such as Guid or Binary, throws, and so
        /// does a name seen twice.
        /// </summary>
        public System.Collections.Generic.Dictionary<String, ImpVar> getIRDBParameters()
        {
            Dictionary<String, ImpVar> result = new Dictionary<string, ImpVar>(StringComparer.OrdinalIgnoreCase);
            
            foreach (IRDBParameter cmddef in _parameterList)
            {
                String pname = cmddef.ParameterName;

                // Reading DbType here may infer it, so an untyped parameter holding a long is
                // converted by the Int64 case.
                DbType pdbtype = cmddef.DbType;
                ImpVar assigvar = null;
                switch (pdbtype)
                {
                    case DbType.AnsiString:
                    case DbType.String:
                    case DbType.AnsiStringFixedLength:
                    case DbType.StringFixedLength:
                        {
                            // Any non-null value is stored through ToString, so a number under a
                            // string type, such as 5, is passed as the text "5".
                            Object objectvalue = cmddef.Value;
                            ImpVariable<String> variablevalue = new ImpVariable<string>();
                            if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else
                            {
                                variablevalue.setValueRaw(objectvalue.ToString());
                            }
                            assigvar = variablevalue;
                            
                        }
                        break;
                    case DbType.Date:
                    case DbType.DateTime:
                    case DbType.DateTime2:
                        {
                            Object objectvalue = cmddef.Value;
                            ImpVariable<DateTime> variablevalue = new ImpVariable<DateTime>();
                            if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else
                            {
                                // The value must already be a boxed DateTime; a string or an OLE
                                // date number throws InvalidCastException here.
                                variablevalue.setValueRaw((DateTime)objectvalue);
                            }
                            assigvar = variablevalue;
                        }
                        break;
                    case DbType.Boolean:
                        {
                            Object objectvalue = cmddef.Value;
                            ImpVariable<Boolean> variablevalue = new ImpVariable<Boolean>();
                            if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else
                            {
                                // The value must be a boxed bool; a string such as "true" or a
                                // number throws InvalidCastException.
                                variablevalue.setValueRaw((Boolean)objectvalue);
                            }
                            assigvar = variablevalue;

                        }
                        break;
                    case DbType.Byte:
                    case DbType.Int16:
                    case DbType.Int32:
                        {
                            Object objectvalue = cmddef.Value;
                            // Byte, Int16 and Int32 parameters all become 32-bit integer
                            // variables. Smaller integer types widen exactly, while long, double,
                            // float and decimal are cast down with the fraction truncated toward
                            // zero: 7.9 gives 7 and -7.9 gives -7.
                            ImpVariable<int> variablevalue = new ImpVariable<int>();
                            if (objectvalue is int)
                            {
                                variablevalue.setValueRaw((int)objectvalue);
                            }
                            else if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else if (objectvalue is Int16)
                            {
                                variablevalue.setValueRaw((Int16)objectvalue);
                            }
                            else if (objectvalue is byte)
                            {
                                variablevalue.setValueRaw((byte)objectvalue);
                            }
                            else if (objectvalue is long)
                            {
                                variablevalue.setValueRaw((int)(long)objectvalue);
                            }
                            else if (objectvalue is double)
                            {
                                variablevalue.setValueRaw((int)(double)objectvalue);
                            }
                            else if (objectvalue is float)
                            {
                                variablevalue.setValueRaw((int)(float)objectvalue);
                            }
                            else if (objectvalue is decimal)
                            {
                                variablevalue.setValueRaw((int)(decimal)objectvalue);
                            }
                            else if (objectvalue is string)
                            {
                                int parsedvalue = 0;
                                // Int32.TryParse accepts only whole numbers in the current
                                // culture, so "12.5" fails and throws rather than being truncated.
                                Boolean success = Int32.TryParse((string)objectvalue, out parsedvalue);
                                if ( ! success)
                                {
                                    throw new Exception("Cannot parse " + objectvalue + " as an integer.");
                                }
                                variablevalue.setValueRaw(parsedvalue);
                            }

                            // A value of a type that no branch tests, such as a bool, leaves the
                            // variable with neither a value nor the null flag set.
                            assigvar = variablevalue;
                        }
                        break;
                    case DbType.Int64:
                        {
                            // Same scheme at 64 bits: int, short and byte widen exactly, while
                            // double, float and decimal are truncated toward zero.
                            ImpVariable<Int64> variablevalue = new ImpVariable< Int64>();
                            Object objectvalue = cmddef.Value;
                            if (objectvalue is Int64)
                            {
                                variablevalue.setValueRaw((Int64)objectvalue);
                            }
                            else if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else if (objectvalue is Int16)
                            {
                                variablevalue.setValueRaw((Int16)objectvalue);
                            }
                            else if (objectvalue is byte)
                            {
                                variablevalue.setValueRaw((byte)objectvalue);
                            }
                            else if (objectvalue is Int32)
                            {
                                variablevalue.setValueRaw((Int32)objectvalue);
                            }
                            else if (objectvalue is double)
                            {
                                variablevalue.setValueRaw((Int64)(double)objectvalue);
                            }
                            else if (objectvalue is float)
                            {
                                variablevalue.setValueRaw((Int64)(float)objectvalue);
                            }
                            else if (objectvalue is decimal)
                            {
                                variablevalue.setValueRaw((Int64)(decimal)objectvalue);
                            }
                            else if (objectvalue is string)
                            {
                                Int64 parsedvalue = 0;
                                bool success = Int64.TryParse((string)objectvalue, out parsedvalue);
                                if ( ! success)
                                {
                                    throw new Exception( "Cannot parse " + objectvalue + " as a long.");
                                }
                                variablevalue.setValueRaw(parsedvalue);
                            }

                            assigvar = variablevalue;
                        }
                        break;
                    case DbType.Currency:
                    case DbType.Decimal:
                        {
                            // Currency and Decimal share one decimal variable. Casting a double or
                            // float to decimal throws OverflowException for NaN, infinity or
                            // magnitudes beyond decimal's range.
                            ImpVariable<decimal> variablevalue = new ImpVariable< decimal>();
                            Object objectvalue = cmddef.Value;
                            if (objectvalue is decimal)
                            {
                                variablevalue.setValueRaw((decimal)objectvalue);
                            }
                            else if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else if (objectvalue is Int16)
                            {
                                variablevalue.setValueRaw((decimal)(Int16)objectvalue);
                            }
                            else if (objectvalue is byte)
                            {
                                variablevalue.setValueRaw((decimal)(byte)objectvalue);
                            }
                            else if (objectvalue is Int32)
                            {
                                variablevalue.setValueRaw((decimal) (Int32)objectvalue);
                            }
                            else if (objectvalue is double)
                            {
                                variablevalue.setValueRaw((decimal)(double)objectvalue);
                            }
                            else if (objectvalue is float)
                            {
                                variablevalue.setValueRaw((decimal)(float)objectvalue);
                            }
                            else if (objectvalue is Int64)
                            {
                                variablevalue.setValueRaw((decimal)(Int64)objectvalue);
                            }
                            else if (objectvalue is string)
                            {
                                decimal parsedvalue = new decimal(0);
                                // decimal.TryParse follows the current culture's separators, so
                                // the same text can parse differently under different regional
                                // settings.
                                bool success = decimal.TryParse((string)objectvalue, out parsedvalue);
                                if (! success)
                                {
                                    throw new Exception( "Cannot parse " + objectvalue + " as a decimal.");
                                }
                                variablevalue.setValueRaw(parsedvalue);
                            }
                            assigvar = variablevalue;
                        }
                        break;
                    case DbType.Double:
                        {
                            // Integer types and float widen to double, and decimal converts by
                            // cast. A float keeps its binary value, so 0.1f arrives as roughly
                            // 0.100000001.
                            ImpVariable<double> variablevalue = new ImpVariable<double>();
                            Object objectvalue = cmddef.Value;
                            if (objectvalue is double)
                            {
                                variablevalue.setValueRaw((double)objectvalue);
                            }
                            else if (objectvalue is DBNull || objectvalue == null)
                            {
                                variablevalue.setNull(true);
                            }
                            else if (objectvalue is Int16)
                            {
                                variablevalue.setValueRaw((Int16)objectvalue);
                            }
                            else if (objectvalue is byte)
                            {
                                variablevalue.setValueRaw((byte)objectvalue);
                            }
                            else if (objectvalue is Int32)
                            {
                                variablevalue.setValueRaw((Int32)objectvalue);
                            }
                            else if (objectvalue is decimal)
                            {
                                variablevalue.setValueRaw((double)(decimal)objectvalue);
                            }
                            else if (objectvalue is float)
                            {
                                variablevalue.setValueRaw((float)objectvalue);
                            }
                            else if (objectvalue is Int64)
                            {
                                variablevalue.setValueRaw((Int64)objectvalue);
                            }
                            else if (objectvalue is string)
                            {
                                double parsedvalue = 0;
                                bool success = double.TryParse((string)objectvalue, out parsedvalue);
                                if ( ! success)
                                {
                                    throw new Exception("Cannot parse " + objectvalue + " as a double.");
                                }
                                variablevalue.setValueRaw(parsedvalue);
                            }
                            assigvar = variablevalue;
                        }
                        break;
                    default:
                        throw new Exception("Datatype " + pdbtype + " is not currently supported as a parameter type");
                }
                // Add keeps most names unique, but Insert, indexer assignment and repeated empty
                // names can still put two matching entries in the list, so the check here catches
                // them; it ignores case through the dictionary's comparer.
                if (result.ContainsKey(pname))
                {
                    throw new Exception("Parameter " + pname + " is contained multiple times in the parameter list");
                }
                result.Add(pname, assigvar);

            }
            return result;
        }
    }
}
