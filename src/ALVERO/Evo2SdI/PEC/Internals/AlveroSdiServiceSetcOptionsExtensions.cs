/*
 * Adds a chainable extension that registers an SdI service mapper on SeTC pipe options.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

namespace ALVERO.Evo2SdI.PEC.Internals {
	public static class AlveroSdiServiceSetcOptionsExtensions {
		/// <summary>
		/// Null arguments throw before mapping, and the same options instance is returned.
		/// </summary>
		public static TOptions MapAlveroSdiService<TOptions>(this TOptions options, IAlveroSdiServiceMapper mapper) where TOptions : SetcPipeOptions {
			ArgumentNullException.ThrowIfNull(options);
			ArgumentNullException.ThrowIfNull(mapper);
			options.Map(mapper);
			return options;
		}
	}
}
