/*
 * Contract for a column that IRDBDataReader reads by row index through getValueObj and isRowNull.
 * getDataType returns a type name string, which the reader compares with names such as
 * "System.DateTime" and resolves with Type.GetType. Compiled value arrays can be read and set in
 * byte, ushort or int widths.
 */
namespace irdbProvider.io
{
    public interface InMemoryColumnBase
    {
        int getValueCount();
        int getRowCount();
        void setName(string tableName, string columnName);
        void setName(string columnName);
        void setDataType(string datatype);
        void setTableName(string p_tableName);
        object getValueObj(int row);
        string getColumnName();
        string getDataType();
        byte[] getCompiledValuedArraybyte();
        ushort[] getCompiledValuedArrayushort();
        int[] getCompiledValuedArrayint();
        void setCompiledValuedArraybyte(byte[] compiled_values);
        void setCompiledValuedArrayushort(ushort[] compiled_values);
        void setCompiledValuedArrayint(int[] compiled_values);
        void setCountMetrics(int rowCount, int valueCount);
        bool isRowNull(int row);
        int getColumnWidth();
        void setColumnWidth(int columnWidth);
        void setPrecision(int precision);
        int getPrecision();
    }
}
