namespace BravaLor.Datasources.Salesforce
{
    using BravaLor.Datasources.Salesforce.RUS2015;

    /// <summary>
    /// The datasource SalesforceApi uses when no version "2015" is set; it reads as
    /// SalesforceDatasource does.
    /// </summary>
    public class SalesforceBackwardsCompatibleDatasource : SalesforceDatasource
    {
        public SalesforceBackwardsCompatibleDatasource(string JsonSettings) : base(JsonSettings) { }
    }
}
