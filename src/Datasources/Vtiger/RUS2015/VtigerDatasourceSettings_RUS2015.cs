/*
 * Carries the Vtiger address, user name and access key needed for login.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015
{
    class VtigerDatasourceSettingsBase
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string AccessKey { get; set; }
    }
}
