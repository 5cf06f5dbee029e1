/*
 * Fulfils the base mapper's send hook by handing each outgoing message and its cancellation token
 * to the Evo2Sdi instance given at construction.
 */
using System.Threading;
using System.Threading.Tasks;
using ALVERO.Evo2SdI.PEC;
using ALVERO.Evo2SdI.PEC.Internals;

namespace ALVERO.IPC
{
    public class AlveroSdiService : BaseAlveroSdiServiceMapper
    {
        private readonly Evo2Sdi _sdi;

        public AlveroSdiService(Evo2Sdi evo2sdi)
        {
            // No null check here, so a null argument only fails when a message is sent.
            _sdi = evo2sdi;
        }

        protected override Task OnInviaAsync(AlveroSdiOutMessage pecMessage, CancellationToken cancellationToken = default)
            => _sdi.SendAsync(pecMessage, cancellationToken).AsTask();
    }
}
