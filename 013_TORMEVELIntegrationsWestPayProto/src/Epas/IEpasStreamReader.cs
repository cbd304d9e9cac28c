/*
 * Reads one message in two steps: a header read returning an integer, then a body of a
 * caller-given length.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public interface IEpasStreamReader
    {
        Task<int> ReadHeaderAsync(CancellationToken cancellationToken);

        Task<byte[]> ReadBodyAsync(int length, CancellationToken cancellationToken);
    }
}
