using System.Collections.Generic;
namespace BravaLor.Datasources.Support
{
    // This class is used to store data
    // It has a collection with all fieldcolumns and their type: custom or Searchfield
    // And it contains a list with data records
    public class NumberReplicationDataRecordSet
    {
        /// <summary>
        /// The constructor fills this list with the five fixed columns, in the same order that
        /// AsCommaText writes the record values.
        /// </summary>
        protected List<NumberReplicationDataColumn> columns = new List<NumberReplicationDataColumn>();
        private List<NumberReplicationDataRecord> records = new List<NumberReplicationDataRecord>();

        public NumberReplicationDataRecordSet()
        {
            // Add the default column names to columns
            columns.Add(new NumberReplicationDataColumn("PhoneNumber", NumberReplicationFieldType.Searchfield));
            // Only PhoneNumber is a search field; the remaining fixed columns are custom fields.
            columns.Add(new NumberReplicationDataColumn("PhoneLabel", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Identifier", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("DisplayName", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Type", NumberReplicationFieldType.Custom));
        }

        /// <summary>
        /// Callers get the list as IEnumerable, so columns can only be added from inside this class
        /// or a subclass.
        /// </summary>
        public IEnumerable<NumberReplicationDataColumn> Columns
        {
            get { return columns;  }
        }
        public List<NumberReplicationDataRecord> Records
        {
            get { return records; }
            // Replacing the list drops all records held so far; null is accepted here too.
            set { records =value; }
        }
    }
}
