/*
 * Carries only the inherited login fields for a DatasourceGetInfo call.
 */
namespace BravaLor.Datasources.Salesforce.RUS2015
{
    public class SalesforceGetInfoRequest : SalesforceSoapLogin
    {
    }
}
