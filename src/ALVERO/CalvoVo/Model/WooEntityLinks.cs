/*
 * Holds a shop entity's "_links" block, exposing its first self link as the entity's URL and
 * comparing two blocks by their link collections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model
{
	public readonly partial struct WooEntityLinks : System.IEquatable<WooEntityLinks>
	{
		public const string PropName = "_links";
		
		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
		[JsonInclude]
		public IReadOnlyCollection<WooLink> Self { get; internal init; }
		
		[JsonInclude]
		public IReadOnlyCollection<WooLink> Collection { get; internal init; }
		
		private static readonly WooLink[] Empty = System.Array.Empty<WooLink>();
		
		/// <summary>
		/// Both lists start empty; default(WooEntityLinks) skips this constructor and leaves them
		/// null, which is why GetPrimaryUrl uses a null-conditional.
		/// </summary>
		public WooEntityLinks()
		{
			this.Self = Empty;
			this.Collection = Empty;
		}
	}
	public readonly partial struct WooEntityLinks {
		/// <summary>
		/// With an empty Self, FirstOrDefault yields a default WooLink whose HRef is null, so the
		/// result is null rather than an exception.
		/// </summary>
		private System.Uri? GetPrimaryUrl()
			=> this.Self?.FirstOrDefault().HRef;
		
		public override string? ToString() => GetPrimaryUrl()?.ToString();
		
		public static implicit operator System.Uri?(WooEntityLinks links)
			=> links.GetPrimaryUrl();
	}
	
	public readonly partial struct WooEntityLinks {
		public readonly record struct WooLink(System.Uri HRef)
		{
			[JsonInclude]
			[JsonPropertyName("href")]
			public System.Uri HRef { get; init; } = HRef;
		}
	}
	
	public readonly partial struct WooEntityLinks
	{
		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("Self = ");
			builder.Append(Self);
			builder.Append(", Collection = ");
			builder.Append(Collection);
			return true;
		}
		public static bool operator !=(WooEntityLinks left, WooEntityLinks right) => !(left == right);
		public static bool operator ==(WooEntityLinks left, WooEntityLinks right) => left.Equals(right);
		
		public override int GetHashCode() => System.HashCode.Combine(Self, Collection);
		public override bool Equals(object? obj) => obj is WooEntityLinks other && this.Equals(other);
		/// <summary>
		/// The collections are compared with their own Equals, which for arrays is reference
		/// identity, so two separate arrays holding the same links compare unequal.
		/// </summary>
		public bool Equals(WooEntityLinks other)
			=> EqualityComparer<IReadOnlyCollection<WooLink>>.Default.Equals(Self, other.Self)
				&& EqualityComparer<IReadOnlyCollection<WooLink>>.Default.Equals(Collection, other.Collection);
	}
}
