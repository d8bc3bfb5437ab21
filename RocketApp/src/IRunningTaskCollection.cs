using System.Collections.Generic;
using System.Threading.Tasks;

namespace RocketApp
{
    /// <summary>
    /// Collects tasks so that a caller can block until all of them finish.
    /// </summary>
    public interface IRunningTaskCollection
    {
        void Add(Task task);
        void Add(IEnumerable<Task> tasks);
        void WaitAll();
    }
}
