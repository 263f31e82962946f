/*
 * Describes one offered field: its identifier, display label and type.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public class DatasourceField
    {
        public string Identifier { get; set; }

        public string FieldLabel { get; set; }

        public DatasourceFieldType FieldType { get; set; }
    }
}
