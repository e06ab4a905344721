namespace BravaLor.Datasources.Salesforce.RUS2015
{

    /// <summary>
    /// Data-transfer object containing user name for Salesforce login
    /// </summary>
    public class SalesforceCredentials
    {
        /// <summary>
        /// Password and Token are sent to the login call joined as one string, so both are needed
        /// for the password argument.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }
    
}
