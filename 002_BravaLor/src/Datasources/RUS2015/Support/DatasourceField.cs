namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// One field of a datasource as the RUS2015 host lists it: label, identifier and type.
    /// </summary>
    public class DatasourceField
    {
        public string FieldLabel { get; set; }
        public string Identifier { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }
}
