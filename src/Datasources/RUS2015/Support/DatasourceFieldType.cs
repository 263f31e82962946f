/*
 * Lists the field kinds, Text 0 through Uri 3; the COM adapter writes them by name.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceFieldType
    {
        Text,
        LongText,
        Phone,
        Uri
    }
}
