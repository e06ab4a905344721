namespace PeltaLix {
    /// <summary>
    /// Settings for the AFAS datasource
    /// This entire object will be saved as a string and shown to the user as a settings-editor. Labels and comments will have been set clientside.
    /// </summary>
    public class TAFASDatasourceSettings {
        /// <summary>
        /// Participant Number. Leave blank if unknown and use ProfitServicesUrl and InSiteUrl.
        /// </summary>
        public string ParticipantNumber { get; set; }
        /// <summary>
        /// Url to ProfitServices (Fill in e.g. https://&lt;participant&gt;.rest.afas.online/ProfitRestServices/ to overwrite the default), blank if unknown.
        /// </summary>
        public string ProfitServicesUrl { get; set; }
        /// <summary>
        /// Url to InSite (Fill in e.g. https://&lt;participant&gt;.afasinsite.nl/ to overwrite the default), blank if unknown.
        /// </summary>
        public string InSiteUrl { get; set; }
        /// <summary>
        /// AppConnectorToken in XML format. This requires special permissions in AFAS. Leave blank if unknown.
        /// </summary>
        public string TokenXml { get; set; }
        /// <summary>
        /// Data model version 1-4
        /// </summary>
        public string DatasourceVersion { get; set; }
    }
}
