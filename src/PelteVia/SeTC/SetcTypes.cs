/*
 * Handles SeTC conventions, the validated string identifiers that tag payload types, and the
 * payload values that carry them. A convention comes from a SetcConventionAttribute declared
 * directly on a type, or else from the type's Name, and the result is cached per generic argument.
 * SetcMapping pairs a request payload type with an async handler. SetcPayload holds a value, its
 * type and its convention; it can be unresolved, with a convention but no type, and it can be
 * viewed as a typed SetcPayload<T> when the types are compatible.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC
{
    public static class SetcConvention
    {
        public const string CatchAll = "*";

        /// <summary>
        /// Only ASCII letters, ASCII digits, '.' and '_' are accepted.
        /// </summary>
        static bool ValidateChar(char c)
            => c is >= 'a' and <= 'z'
                    or >= 'A' and <= 'Z'
                    or >= '0' and <= '9'
                    or '.' or '_';

        /// <summary>
        /// Trims, then rejects empty input, characters outside the allowed set, and a leading digit
        /// or dot; returns the trimmed text. For example, " a.b " gives "a.b", while "1ab" and
        /// ".ab" throw.
        /// </summary>
        public static string Validate(string convention, bool systemConvention = false,
                string paramName = null)
        {
            paramName ??= nameof(convention);
            convention = convention?.Trim();

            if (String.IsNullOrEmpty(convention))
                throw new ArgumentException($"La convenzione SeTC dev'essere una stringa non vuota.",
                        paramName);

            var firstChar = convention[0];

            // A leading '$' is allowed only for system conventions. All leading '$' are stripped
            // and the rest is validated as a normal convention, so "$$x" becomes "$x". A lone "$"
            // throws, reporting the default parameter name.
            if (systemConvention && (firstChar == '$'))
                return "$" + Validate(convention.TrimStart('$'));

            if (convention.ToCharArray().Any(c => !ValidateChar(c)))
                throw new ArgumentException($"La convenzione SeTC \"{convention}\" non è conforme" +
                        " al set di caratteri previsto.", paramName);

            if (Char.IsDigit(firstChar))
                throw new ArgumentException($"La convenzione SeTC \"{convention}\" non può iniziare" +
                        " con un numero.", paramName);

            if (firstChar == '.')
                throw new ArgumentException($"La convenzione SeTC \"{convention}\" non può iniziare" +
                        " con un punto.",  paramName);

            return convention;
        }

        /// <summary>
        /// Looks only at an attribute declared on the type itself, not inherited. Without one, it
        /// returns the simple type Name unvalidated; a null type gives null.
        /// </summary>
        public static string Get(Type type)
        {
            var conventionAttr = type?.GetCustomAttribute<SetcConventionAttribute>(false);
            if (conventionAttr != null)
                return Validate(conventionAttr.Convention, conventionAttr.SystemConvention);
            else
                return type?.Name;
        }
    }

    public static class SetcConvention<T>
    {
        /// <summary>
        /// With PublicationOnly, concurrent first reads may each compute the value, but only one is
        /// kept. An exception from validation is not cached, so later reads retry.
        /// </summary>
        private static readonly Lazy<string> LazyDefault = new(() => SetcConvention.Get(typeof(T)),
                LazyThreadSafetyMode.PublicationOnly);

        public static string Default => LazyDefault.Value;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited=false)]
    public sealed class SetcConventionAttribute : Attribute
    {
        public SetcConventionAttribute(string convention)
        {
            Convention = convention;
        }

        public string Convention { get; }
        public bool SystemConvention { get; set; }
    }

    public readonly struct SetcMapping
    {
        public SetcMapping(Type reqPayloadType, Func<ISetcMappingContext, Task> asyncHandler)
        {
            ReqType = reqPayloadType ?? throw new ArgumentNullException(nameof(reqPayloadType));
            Handler = asyncHandler ?? throw new ArgumentNullException(nameof(asyncHandler));
        }

        public Type ReqType { get; }

        public Func<ISetcMappingContext, Task> Handler { get; }
    }

    public record SetcPayload
    {
        private readonly string convention;
        private readonly Type valueType;
        private readonly object value;

        private SetcPayload(string convention)
        {
            this.convention = convention;
            this.valueType = null;
            this.value = null;
        }

        public SetcPayload(object value, Type type, string convention = null)
        {
            // An explicit type wins over the value's runtime type; if both are null, it throws. A
            // given convention is validated, while a null one is derived from the resolved type.
            this.valueType = type ?? value?.GetType() ?? throw new ArgumentNullException(nameof(type));
            this.convention = convention is null ? SetcConvention.Get(this.valueType) :
                    SetcConvention.Validate(convention);
            this.value = value;
        }

        public string Convention => convention;
        public Type Type => valueType;
        public object Value => value;
        
        public bool IsUnresolved => Type is null;

        /// <summary>
        /// Returns a typed view when T is assignable from the payload type, for example string to
        /// object. It returns null when the types are incompatible or the payload is unresolved.
        /// </summary>
        public SetcPayload<T> As<T>()
        {
            var payloadType = Type;
            if ((payloadType is not null) && typeof(T).IsAssignableFrom(payloadType))
                return new SetcPayload<T>((T)Value, Convention);
            else
                return null;
        }

        public static SetcPayload Unresolved(string convention) => new(convention);

        /// <summary>
        /// Prints "conv:?" when unresolved, otherwise the convention followed by the type.
        /// </summary>
        public override string ToString()
            => IsUnresolved ? $"{Convention}:?" : $"{Convention}:{Type}";
    }

    public record SetcPayload<T> : SetcPayload
    {
        /// <summary>
        /// The runtime type of a non-null value wins over T, so SetcPayload&lt;object&gt;("x") has
        /// Type string and convention "String".
        /// </summary>
        public SetcPayload(T value, string convention = null) : base(value, value?.GetType() ?? typeof(T),
                convention) { }

        public new T Value => (T)base.Value;

        /// <summary>
        /// Lets a plain T be passed where a payload is expected, with its convention derived from
        /// the type.
        /// </summary>
        public static implicit operator SetcPayload<T>(T value) => new(value);
        /// <summary>
        /// A null payload converts to default(T) instead of throwing.
        /// </summary>
        public static explicit operator T(SetcPayload<T> payload) => payload is not null ? payload.Value : default;
    }
}
