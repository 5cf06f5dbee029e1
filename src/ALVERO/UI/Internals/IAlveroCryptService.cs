/*
 * Contract for encoding and decoding a string under a key, implemented by AlveroCryptService over
 * a SeTC pipe.
 */
using System.Threading;
using System.Threading.Tasks;
using PelteVia.SeTC;
using ALVERO.Text;

namespace ALVERO.UI.Internals
{
    internal interface IAlveroCryptService
    {
        Task<string> EncodeAsync(string key, string plain, CancellationToken cancellationToken = default);

        Task<string> DecodeAsync(string key, string encodedText, CancellationToken cancellationToken = default);
    }
}
