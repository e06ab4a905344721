namespace BravaLor.Datasources.Salesforce.RUS2015
{
    using System.Linq;

    /// <summary>
    /// Data-transfer object to encapsulate SalesforceLogin with data-transfer 
    /// object for specific object in Salesforce
    /// </summary>
    public class SalesforceSettings : SalesforceSoapLogin
    {
        /// <summary>
        /// Used both for field creation and for the query; it must name a queryable object.
        /// </summary>
        public string SObjectName { get; set; } //Salesforce object name to read records from

        /// <summary>
        /// "2015" makes the COM class SalesforceApi read through SalesforceDatasource.
        /// </summary>
        public string Version { get; set; }
    }
}
