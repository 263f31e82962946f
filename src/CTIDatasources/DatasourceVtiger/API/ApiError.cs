/*
 * Holds an error's message and code, both kept as plain strings.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.API
{
    class ApiError
    {
        public string message { get; set; }

        public string code { get; set; }
    }
}
