/*
 * Pairs a column name with its field type, search field or custom, both settable after
 * construction.
 */
namespace BravaLor.Datasources.Support
{
    public class NumberReplicationDataColumn
    {
        public string ColumnName { get; set; }
        public NumberReplicationFieldType FieldType { get; set; }

        public NumberReplicationDataColumn(string columnName, NumberReplicationFieldType fieldType)
        {
            ColumnName = columnName;
            FieldType = fieldType;
        }
    }
}
