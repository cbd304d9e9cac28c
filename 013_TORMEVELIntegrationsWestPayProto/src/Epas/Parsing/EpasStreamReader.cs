using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Parsing
{
    /// <summary>
    /// Reads one frame from the terminal connection: a 4-byte big-endian length, then that many
    /// bytes of XML. EndOfStreamException means the terminal closed the connection.
    /// </summary>
    public class EpasStreamReader : IEpasStreamReader
    {
        private readonly Stream _stream;

        public EpasStreamReader(Stream stream)
        {
            _stream = stream;
        }

        public async Task<int> ReadHeaderAsync(CancellationToken cancellationToken)
        {
            var header = await ReadBodyAsync(4, cancellationToken).ConfigureAwait(false);
            return header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
        }

        public async Task<byte[]> ReadBodyAsync(int length, CancellationToken cancellationToken)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var count = await _stream.ReadAsync(buffer, read, length - read, cancellationToken).ConfigureAwait(false);
                if (count == 0)
                    throw new EndOfStreamException("The terminal closed the connection");
                read += count;
            }
            return buffer;
        }
    }
}
