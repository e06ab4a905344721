/*
 * Field types a RUS2015 DatasourceField can carry: String or Integer.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceFieldType { String, Integer }
}
