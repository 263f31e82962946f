/*
 * Carries a token plus server and expiry times stored as whole numbers.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.API
{
    class ChallengeResult
    {
        public string token { get; set; }

        public int serverTime { get; set; }

        public int expireTime { get; set; }
    }
}
