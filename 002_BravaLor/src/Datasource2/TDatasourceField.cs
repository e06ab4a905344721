namespace BravaLor.Datasource2
{
    /// <summary>
    /// One column of the rows a datasource hands over; rows hold their values in field order.
    /// </summary>
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>
    /// What the host asks of GetData.
    /// </summary>
    public class TDatasourceDataRequest
    {
        /// <summary>
        /// Rows asked for in one batch (AddDatasourceRows' aRequestSize).
        /// </summary>
        public int RequestSize { get; set; } = 100;
    }
}
