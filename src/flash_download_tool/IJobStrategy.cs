/*
 * A named job run asynchronously against a shared FdtContext, yielding int.
 */
using System.Threading.Tasks;

namespace flash_download_tool
{
    public interface IJobStrategy
    {
        string getName();
        Task<int> executeAsync(FdtContext fdtContext);
    }
}
