/*
 * Holds a session name, a user id and two version strings, all as text.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.API
{
    class LoginResult
    {
        public string sessionName { get; set; }

        public string userId { get; set; }

        public string version { get; set; }

        public string vtigerVersion { get; set; }
    }
}
