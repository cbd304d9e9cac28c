/*
 * Contract for handlers that register a cloud-invoked device method.
 */
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public interface IMethodCallHandler
    {
        Task StartListening();
    }
}
