/*
 * Declares two entity records that carry only an id; their text form wraps the compact string in
 * square brackets before passing it to GetStringWithData.
 */
namespace ALVERO.CalvoVo.Model.Internals ;

internal sealed record DecayingArticolo(int Id) : BaseEntity(Id)
{
    public override string ToString() => GetStringWithData("[" + ToCompactString() + "]") ;
}

internal sealed record DecayingCategoria(int Id) : BaseEntity(Id)
{
    public override string ToString() => GetStringWithData("[" + ToCompactString() + "]") ;
}
