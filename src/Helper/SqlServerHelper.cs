/*
 * Declares an internal class SqlServerHelper that has no members.
 */
namespace DorsaNia.Helper
{
    class SqlServerHelper
    {
    }
}
