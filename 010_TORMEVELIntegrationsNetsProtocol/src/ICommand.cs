/*
 * A command run asynchronously; StatusUpdateCommand reports its failures in the returned result
 * rather than by throwing.
 */
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public interface ICommand
    {
        Task<ICommandResult> ExecuteAsync();
    }
}
