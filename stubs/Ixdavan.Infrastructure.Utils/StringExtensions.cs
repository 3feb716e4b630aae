// Stand-in for Ixdavan.Infrastructure.Utils (the maker's library, not to be had here): only the members ObriRo calls.
namespace Ixdavan.Infrastructure.Utils.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
