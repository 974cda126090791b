// Stand-in for the maker's Karmian framework: the contract of a task that reports progress.
// The tests compile this file by link, so it needs nothing beyond System.
using System.ComponentModel;

namespace Karmian.Core.Factory.Tasks
{
    public delegate void ProgressUpdateHandler(object sender, ProgressUpdateArgs e);

    public class ProgressUpdateArgs : System.EventArgs
    {
        public object UserState { get; private set; }

        public ProgressUpdateArgs(object userState)
        {
            UserState = userState;
        }
    }

    public interface IProgressTask
    {
        event AsyncCompletedEventHandler Completed;
        event ProgressUpdateHandler Progress;

        void Run();
    }
}
