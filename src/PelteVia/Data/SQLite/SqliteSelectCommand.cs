using Microsoft.Data.Sqlite;
using System.Data.Common;
using PelteVia.Data;

namespace PelteVia.Data.SQLite;

/// <summary>Fornisce un'implementazione di <see cref="DbSelectCommand{TCommand, TCommandReader}"/> per l'uso con <see cref="SqliteCommand"/> e <see cref="SqliteDataReader"/>.</summary>
public class SqliteSelectCommand : DbSelectCommand<SqliteCommand, SqliteDataReader>
{
    /// <summary>Costruttore che inizializza l'oggetto a partire dal comando specificato.</summary>
    /// <param name="command">Un <see cref="SqliteCommand"/> la cui logica garantisca la corretta lettura dei dati dal <see cref="DbDataReader"/> creato con <see cref="DbSelectCommand{TCommand, TCommandReader}.ExecuteSelectAsync"/>.</param>
    /// <param name="countCommand">Un <see cref="SqliteCommand"/> ausiliario, eseguito sul database impostato in <paramref name="command"/>, se il metodo <see cref="DbSelectCommand{TCommand, TCommandReader}.ExecuteCountAsync"/> viene invocato.
    /// Se <c>null</c> o non specificato, <see cref="DbSelectCommand{TCommand, TCommandReader}.ExecuteCountAsync"/> causa sempre l'eccezione <see cref="NotSupportedException"/>.</param>
    public SqliteSelectCommand(SqliteCommand command, SqliteCommand countCommand)
        : base(command, countCommand)
    { }
}
