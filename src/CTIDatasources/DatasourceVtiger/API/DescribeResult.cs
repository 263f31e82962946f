/*
 * Declares an empty result type that has no properties yet.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.API
{
    class DescribeResult
    {
    }
}
