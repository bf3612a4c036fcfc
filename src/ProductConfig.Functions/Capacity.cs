/*
 * Data holder with two string properties, D and C, and no logic.
 */
namespace ProductConfig
{
    public class Capacity
    {
        public string D { get; set; }
        public string C { get; set; }
    }
}
