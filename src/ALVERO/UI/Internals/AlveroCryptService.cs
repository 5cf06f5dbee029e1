/*
 * Forwards encode and decode requests over a SeTC pipe writer. Each call packs its arguments into
 * a private record and sends it together with an operation name and the result type name, and the
 * reply comes back as a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.SeTC;
using ALVERO.Text;

namespace ALVERO.UI.Internals
{
    internal readonly struct AlveroCryptService : IAlveroCryptService
    {
        public ISetcPipeWriter PipeWriter { get; }

        public AlveroCryptService(ISetcPipeWriter pipeWriter)
        {
            // Rejects null at construction, so every later send has a writer.
            PipeWriter = pipeWriter ?? throw new ArgumentNullException(nameof(pipeWriter));
        }

        /// <summary>
        /// The convention name on this record is the same string that EncodeAsync passes to
        /// SendAsync, and DecodeParams is paired with DecodeAsync in the same way.
        /// </summary>
        [SetcConvention("ALVERO.UI.Internals.AlveroCryptService.Encode")]
        private record EncodeParams(string Key, string Plain);

        public Task<string> EncodeAsync(string key, string plain, CancellationToken cancellationToken = default)
        {
            EncodeParams parameters = new EncodeParams(key, plain);
            return PipeWriter.SendAsync<string>(parameters, cancellationToken, "ALVERO.UI.Internals.AlveroCryptService.Encode", "string");
        }

        [SetcConvention("ALVERO.UI.Internals.AlveroCryptService.Decode")]
        private record DecodeParams(string Key, string EncodedText);

        public Task<string> DecodeAsync(string key, string encodedText, CancellationToken cancellationToken = default)
        {
            DecodeParams parameters = new DecodeParams(key, encodedText);
            return PipeWriter.SendAsync<string>(parameters, cancellationToken, "ALVERO.UI.Internals.AlveroCryptService.Decode", "string");
        }
    }
}
