/*
 * Enumerations the Datasource2 types pass around: field types held in TDatasourceField.FieldType,
 * log levels given with OnLog messages, and progress statuses given with OnProgress.
 */
namespace BravaLor.Datasource2
{
    /// <summary>
    /// How the host treats a field's values.
    /// </summary>
    public enum TDatasourceFieldTypeEnum
    {
        String,
        Text,
        Integer,
        Number,
        Phone,
        EmailAddress,
        URL,
        Description,
        ProductDescription,
        StringEqual,
        StringIncrement,
        Autocomplete,
        FieldTypeHtml,
        dsftIdentifier,
        dsftDisplayName,
        dsftOrganization,
        dsftAddress,
        dsftCity,
        dsftCountry,
        dsftStandard
    }

    public enum TDatasourceLogLevelEnum
    {
        Trace,
        Debug,
        Detail,
        Info,
        Warning,
        Error
    }

    public enum TDatasourceStatusEnum
    {
        /// <summary>
        /// The only status; FireProgressInfoEvent passes it on to OnProgress.
        /// </summary>
        Import
    }
}
