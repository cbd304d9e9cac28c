/*
 * Writes a message in steps: a header carrying the message length, then the body bytes, then a
 * separate flush.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public interface IEpasStreamWriter
    {
        Task WriteHeaderAsync(int messageLength, CancellationToken cancellationToken);

        Task WriteBodyAsync(byte[] bytes, CancellationToken cancellationToken);

        Task FlushAsync(CancellationToken cancellationToken);
    }
}
