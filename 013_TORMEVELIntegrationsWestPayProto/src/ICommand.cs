/*
 * One asynchronous operation that yields an ICommandResult when executed.
 */
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    public interface ICommand
    {
        Task<ICommandResult> ExecuteAsync();
    }
}
