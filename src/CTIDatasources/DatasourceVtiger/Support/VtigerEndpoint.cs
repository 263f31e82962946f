/*
 * Describes one endpoint: Name picks the record mapping, and ElementType becomes the pop-up
 * module.
 */
namespace BravaLor.Datasources.Vtiger.RUS2015.Support
{
    class VtigerEndpoint
    {
        public string Name { get; set; }

        public string ElementType { get; set; }

        public string[] Select { get; set; }
    }
}
