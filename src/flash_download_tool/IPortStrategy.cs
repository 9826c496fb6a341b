/*
 * Port contract: synchronous init and check, asynchronous open, execute and close; execute yields
 * TResult.
 */
using System;
using System.Threading.Tasks;

namespace flash_download_tool
{
    public interface IPortStrategy<TResult>
    {
        Int32 init();
        Int32 check();
        Task<Int32> open();
        Task<TResult> execute(String executeString);
        Task<Int32> close();
    }
}
