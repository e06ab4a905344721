/*
 * Holds one named value attached to a number replication record.
 */
namespace BravaLor.Datasources.Support
{
    public class PopUpItem
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public PopUpItem()
        {
            
        }
    }
}
