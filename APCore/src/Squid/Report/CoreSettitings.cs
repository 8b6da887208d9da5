/*
 * Declares an internal class with only an empty public constructor.
 */
namespace LanleLia.Squid.Report
{
    internal class CoreSettitings
    {
        public CoreSettitings()
        {
        }
    }
}
