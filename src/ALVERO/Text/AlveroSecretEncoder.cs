/*
 * Implements IAlveroSecretEncoder by sending each encode or decode request to the UI process
 * through a new AlveroCryptService, and wraps the returned Task in a ValueTask.
 */
using System.Threading;
using System.Threading.Tasks;
using ALVERO.UI.Hosting;
using ALVERO.UI.Internals;

namespace ALVERO.Text
{
    internal class AlveroSecretEncoder : IAlveroSecretEncoder
    {
        private IAlveroUIProcess _uiProcess;

        public AlveroSecretEncoder(IAlveroUIProcess uiProcess)
        {
            _uiProcess = uiProcess;
        }

        public ValueTask<string> EncodeAsync(string key, string plainText, CancellationToken cancellationToken = default)
        {
            // The UI process is passed to AlveroCryptService as its pipe writer. A null one is not
            // rejected here but throws ArgumentNullException on each call.
            var cryptService = new AlveroCryptService(_uiProcess);
            return new ValueTask<string>(cryptService.EncodeAsync(key, plainText, cancellationToken));
        }

        public ValueTask<string> DecodeAsync(string key, string encodedText, CancellationToken cancellationToken = default)
        {
            var cryptService = new AlveroCryptService(_uiProcess);
            return new ValueTask<string>(cryptService.DecodeAsync(key, encodedText, cancellationToken));
        }
    }
}
