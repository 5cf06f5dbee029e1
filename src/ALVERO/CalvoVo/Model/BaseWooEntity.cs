/*
 * Base record for remote entities whose nullable Id and "_links" object are read from JSON, with
 * ToString built from the link text through EntityString.
 */
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;

public abstract record BaseWooEntity([property: JsonInclude] int? Id = default) : IRemoteEntity
{
   [JsonInclude]
   [JsonPropertyName("_links")]
   public WooEntityLinks Links { get; private init; }

   /// <summary>
   /// A missing Id boxes to a null RemoteId.
   /// </summary>
   object IRemoteEntity.RemoteId => Id;

   public override string ToString()
   {
      EntityString result = EntityString.Get(this, ref _entityString, null, null, null, Links.ToString());
      return result.ToString();
   }

   private EntityString _entityString = default;
}
