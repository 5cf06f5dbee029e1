/*
 * Holds the settings a pipe reads: a table of request mappings keyed by convention, the
 * serializer, three loggers and an exception-privacy flag. The parameterless constructor registers
 * one built-in mapping, which answers with the keys of the receiving pipe's own table. The
 * configure-action constructor skips that registration. The copy constructor builds a new table so
 * that later Map calls on either instance leave the other alone.
 */
using PelteVia.SeTC.Internals;
using PelteVia.SeTC.Internals.BuiltinModels;
using PelteVia.SeTC.Internals.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelteVia.SeTC.Options
{
    /// <summary>
    /// Opzioni di configurazione per <see cref="ISetcPipe"/>. 
    /// </summary>
    public record SetcPipeOptions: ISetcPipeOptions
    {
        private readonly IDictionary<string, SetcMapping> _mappings = new Dictionary<string, SetcMapping>();

        /// <summary>
        /// Restituisce il dizionario di mapping per convenzione.
        /// </summary>
        public IDictionary<string, SetcMapping> Mappings
            => _mappings;

        /// <summary>
        /// The cast succeeds because the backing field always holds a Dictionary, which implements
        /// IReadOnlyDictionary.
        /// </summary>
        IReadOnlyDictionary<string, SetcMapping> ISetcPipeOptions.Mappings
            => (IReadOnlyDictionary<string, SetcMapping>)Mappings;

        private string? _name = null;
        public string? Name 
        { 
            get => _name; 
            set => _name = value; 
        }

        private ISetcSerializer _serializer = new SetcJsonSerializer();

        public ISetcSerializer Serializer
        {
            get => _serializer;
            set => _serializer = value;
        }

        /// <summary>
        /// TryAddLogging treats a Logger still equal to NullLogger.Instance as unconfigured and
        /// replaces all three loggers.
        /// </summary>
        private ILogger _inboundLogger = NullLogger.Instance;
        public ILogger InboundLogger
        {
            get => _inboundLogger;
            set => _inboundLogger = value;
        }

        private ILogger _outboundLogger = NullLogger.Instance;
        public ILogger OutboundLogger
        {
            get => _outboundLogger;
            set => _outboundLogger = value;
        }

        private ILogger _logger = NullLogger.Instance;
        public ILogger Logger
        {
            get => _logger;
            set => _logger = value;
        }

        /// <summary>
        /// Forward reads this flag: when true, it passes Logger to SetError for caught request
        /// failures.
        /// </summary>
        private bool _privateExceptions = false;
        public bool PrivateExceptions
        {
            get => _privateExceptions;
            set => _privateExceptions = value;
        }

        public SetcPipeOptions()
        {
            Mappings[SetcConvention<SetcRemoteConventionsReq>.Default]
                = new SetcMapping(
                    typeof(SetcRemoteConventionsReq),
                    (req) =>
                    {
                        // The keys are every convention registered on the receiving pipe,
                        // including this built-in one.
                        req.SetResponse(new SetcRemoteConventionsRsp(
                            req.Receiver.Options.Mappings.Keys));
                        return Task.CompletedTask;
                    }
                );
        }

        public SetcPipeOptions(Action<SetcPipeOptions>? configure)
        {
            // A null configure leaves the defaults in place: JSON serializer, null loggers and an
            // empty mapping table.
            configure?.Invoke(this);
        }

        /// <summary>
        /// Costruttore di copia.
        /// </summary>
        public SetcPipeOptions(SetcPipeOptions original)
        {
            if (original is null)
                throw new ArgumentNullException(nameof(original));
            
            // Only the dictionary is new, and the mapping entries are carried over as they are.
            _mappings = new Dictionary<string, SetcMapping>(original.Mappings);
            this.Serializer = original.Serializer;
            this.InboundLogger = original.InboundLogger;
            this.OutboundLogger = original.OutboundLogger;
            this.Logger = original.Logger;
            this.PrivateExceptions = original.PrivateExceptions;
        }
    }
}
