/*
 * Adds nothing to the shared Vtiger settings; DatasourceInitialize deserializes the JSON
 * configuration into this type.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015
{
    class VtigerSimpleDatasourceSettings : VtigerDatasourceSettingsBase
    {
    }
}
