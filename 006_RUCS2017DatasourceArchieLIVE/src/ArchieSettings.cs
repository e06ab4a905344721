/*
 * Carries the JSON connection values; initialization requires each to be non-empty.
 */
namespace RUCS2017DatasourceArchieLIVE
{
    public class ArchieSettings
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
    }
}
