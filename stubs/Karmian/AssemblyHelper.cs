// Stand-in for the maker's Karmian framework: typed access to an assembly's attributes.
using System.Linq;
using System.Reflection;

namespace Karmian.Framework.Helpers
{
    public static class AssemblyHelper
    {
        public static T[] GetCustomAttributes<T>(Assembly assembly)
        {
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>().ToArray();
        }
    }
}
