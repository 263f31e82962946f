/*
 * Holds a single types value, left as an untyped object.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.API
{
    class ListTypesResult
    {
        public object types { get; set; }
    }
}
