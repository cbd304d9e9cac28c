using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Framing
{
    /// <summary>
    /// Frames a message on the terminal connection: a 4-byte big-endian length, then the XML body.
    /// A zero length with no body is the keepalive.
    /// </summary>
    public class EpasStreamWriter : IEpasStreamWriter
    {
        private readonly Stream _stream;

        public EpasStreamWriter(Stream stream)
        {
            _stream = stream;
        }

        public Task WriteHeaderAsync(int messageLength, CancellationToken cancellationToken)
        {
            var header = new[] { (byte)(messageLength >> 24), (byte)(messageLength >> 16), (byte)(messageLength >> 8), (byte)messageLength };
            return _stream.WriteAsync(header, 0, header.Length, cancellationToken);
        }

        public Task WriteBodyAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            return _stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }

        public Task FlushAsync(CancellationToken cancellationToken)
        {
            return _stream.FlushAsync(cancellationToken);
        }
    }
}
