/*
 * Holds three settable string properties with no validation or behavior.
 */
namespace Westwind.WebConnection
{
    public class AssemblyItem
    {
        public string Name { get; set; }
        public string Location { get; set; }

        public string FullyQualifiedName { get; set; }
    }
}
