// Stand-in for the maker's Karmian framework: what runs an IProgressTask and shows its progress.
using Karmian.Core.Factory.Tasks;

namespace Karmian.Core.Factory
{
    public interface IProgressHandler
    {
        void RunTask(IProgressTask task);
    }
}
