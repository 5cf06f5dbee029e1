/*
 * Runs two queries over Firebird against the ECOMMERCE table: one streams every row, and the other
 * fetches the row whose id_ecommerce matches a given shop id. Both commands are set up in the
 * constructor and reused by each call, and every row is turned into EvoShopParameters by its async
 * factory, which also receives the caller's session.
 */
using EvoWorkhorse.Abstractions;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using ALVERO.CalvoVo.Data.Evo.Model;
using FirebirdSql.Data.FirebirdClient;


namespace ALVERO.CalvoVo.Data.Evo.Internals.Sql
{
    internal sealed class EvoSqlSelectShopScope : FbCommandScope
    {
        public EvoSqlSelectShopScope(in DbCommandScopeOptions options) : base(in options)
        {
            ListCommand = CreateSelectCommand("SELECT * FROM ECOMMERCE");

            // The SQL text holds whatever sqlBuilder.Param returns for the integer parameter named
            // id, and GetAsync supplies its value.
            GetCommand = DefineSelectCommand(sqlBuilder =>
                $"SELECT * FROM ECOMMERCE ec WHERE ec.id_ecommerce = {sqlBuilder.Param("id", FbDbType.Integer)}");
        }

        private FbSelectCommand ListCommand { get; }
        private Defined<FbSelectCommand> GetCommand { get; }

        public IAsyncEnumerable<EvoShopParameters> ListAsync(IEvoSession evoSession, CancellationToken cancellationToken)
        {
            return ListCommand.SelectAsync
            (
                selector: (reader, token) => new ValueTask<EvoShopParameters>(EvoShopParameters.CreateAsync(reader, evoSession, cancellationToken)),
                cancellationToken
            );
        }


        public Task<EvoShopParameters> GetAsync(IEvoSession evoSession, int shopId, CancellationToken cancellationToken)
        {
            // The shopId passed here fills the id parameter defined in the constructor.
            return GetCommand(shopId).SingleAsync
            (
                selector: (dataReader, token) => new ValueTask<EvoShopParameters>(EvoShopParameters.CreateAsync(dataReader, evoSession, cancellationToken)),
                cancellationToken
            );
        }
    }
}
