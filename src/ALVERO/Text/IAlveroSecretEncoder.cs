/*
 * Contract for turning plain text into encoded text under a key and back again, with both
 * operations asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.Text
{
    public interface IAlveroSecretEncoder
    {
        ValueTask<string> EncodeAsync(string key, string plainText, CancellationToken cancellationToken = default);

        ValueTask<string> DecodeAsync(string key, string encodedText, CancellationToken cancellationToken = default);
    }
}
