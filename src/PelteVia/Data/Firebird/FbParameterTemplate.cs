/*
 * Firebird parameter template that keeps an FbDbType alongside the base template settings and
 * turns them all into a real FbParameter when one is linked.
 */
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird
{	
	public class FbParameterTemplate : DbParameterTemplate<FbParameter>
	{		
    FbDbType _fbDbType;
    public FbParameterTemplate(string name, FbDbType fbDbType, int size = 0, string sourceColumn = "")
    : base(name)
		{
      _fbDbType = fbDbType;
      Size = size;
      SourceColumn = sourceColumn;
		}
    
    public FbDbType FbDbType
      {
      get
        {
        return _fbDbType;
        }
      set
        {
          // Hands the base Set the field, the new value and an action that copies the value onto
          // an FbParameter.
          Set(out _fbDbType, value, x => x.FbDbType = value);
          }
      }

    
    protected override FbParameter CreateLinkedParameter()
      {
      return new FbParameter(ParameterName, FbDbType, Size, Direction, IsNullable, Precision, Scale, SourceColumn, SourceVersion, Value);
      }

    }
  }
