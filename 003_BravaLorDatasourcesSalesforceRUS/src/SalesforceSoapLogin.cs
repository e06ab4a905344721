namespace BravaLor.Datasources.Salesforce.RUS2015
{
    /// <summary>
    /// Salesforce credentials with the SOAP service url to sign in at; an empty url keeps the
    /// default endpoint.
    /// </summary>
    public class SalesforceSoapLogin : SalesforceCredentials
    {
        public string SoapUrl { get; set; }
    }
}
