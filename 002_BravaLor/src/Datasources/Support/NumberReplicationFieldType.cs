namespace BravaLor.Datasources.Support
{
    public enum NumberReplicationFieldType
    {
        // Defines if columnname is a searchField or a custom field
        Custom      = 'C',
        /// <summary>
        /// The enum values are character codes, so each one stores the code of its letter.
        /// </summary>
        Searchfield = 'S',
    }
}
