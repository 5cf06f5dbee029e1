/*
 * Builds one online shop's connection settings from a Firebird reader row and gives each settings
 * object its own lazily created configuration, read from an optional per-shop INI file.
 * CreateAsync cleans the stored shop URL, takes credentials from the URL's user info before the
 * separate columns, and sets the INI path through the session. GetConfiguration then builds and
 * caches one configuration per instance. The record's printed form and ToString are both
 * customised.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvoWorkhorse.Abstractions;
using FirebirdSql.Data.FirebirdClient;
using PelteVia.Data;
using PelteVia.IO;
using Microsoft.Extensions.Configuration;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ALVERO.CalvoVo.Data.Evo.Model;

public record EvoShopParameters
{
    static readonly IConfigurationRoot EmptyConfiguration = new ConfigurationManager();


    /// <summary>
    /// The table keys on object reference, not record equality, so a copy made with a
    /// with-expression gets its own configuration. An entry lasts only as long as its key instance
    /// is alive.
    /// </summary>
    static readonly ConditionalWeakTable<EvoShopParameters, IConfigurationRoot> _conf = new();

    public EvoShopParameters(int id, int tipo, string urlString)
    {
        Id = id;
        Tipo = tipo;
        UrlString = urlString;
    }

    public int Id { get; }
    public int Tipo { get; init; }
    internal string UrlString { get; init; }
    /// <summary>
    /// Parsed again on each read. When CreateAsync could not parse the stored text, UrlString holds
    /// the raw text, and reading this throws for anything that is not an absolute URI.
    /// </summary>
    public Uri Url => new Uri(UrlString);
    public string? User { get; init; }
    public string? Password { get; init; }
    public string? DisplayName { get; init; }
    public bool PreferAlfanumerico { get; init; }
    public TimeSpan Delay { get; init; } = TimeSpan.Zero;
    public int Listino { get; init; }
    public bool AutoSync { get; init; }
    /// <summary>
    /// Set only by CreateAsync. When it is null, GetConfiguration returns an empty configuration.
    /// </summary>
    public PathString? ConfigurationPath { get; private init; }

    /// <summary>
    /// The first call for an instance creates and stores the configuration, and later calls return
    /// that same object.
    /// </summary>
    public IConfigurationRoot GetConfiguration()
    {
        if (_conf.TryGetValue(this, out var config))
        {
            return config;
        }

        var cfgManager = new ConfigurationManager();
        if (ConfigurationPath is { } path)
        {
            // The file may be absent, and edits to it reload the configuration.
            cfgManager.AddIniFile((string)path, optional: true, reloadOnChange: true);
        }

        _conf.AddOrUpdate(this, config = cfgManager);

        return config;
    }
    /// <summary>
    /// Reads the current row only, so the caller positions the reader. Missing nullable columns
    /// fall back to false, zero or null.
    /// </summary>
    internal static async Task<EvoShopParameters> CreateAsync(FbDataReader reader, IEvoSession evoSession, CancellationToken cancellationToken)
    {
        var id = await DbDataReaderExtensions.GetFieldValueAsync<int>(reader, "id_ecommerce", cancellationToken).ConfigureAwait(false);
        var iTipo = await DbDataReaderExtensions.GetFieldValueAsync<int>(reader, "tipo", cancellationToken).ConfigureAwait(false);
        var shopUrl = await DbDataReaderExtensions.GetFieldValueAsync<string>(reader, "shopurl", cancellationToken).ConfigureAwait(false);

        // Keeps the text before the first non-empty '#' part. An empty column gives an empty
        // string.
        var shopurl = shopUrl.Split('#', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        UriBuilder? urlBuilder =
            Uri.TryCreate(shopurl, UriKind.Absolute, out var uri)
                ? new(uri)
                : null;
        if(urlBuilder?.Scheme == Uri.UriSchemeHttp 
          && !shopurl.StartsWith($"{Uri.UriSchemeHttp}://"))
        {
            urlBuilder!.Scheme = Uri.UriSchemeHttps;
        }


        // User info in the URL takes priority over the hostUser and hostPassword columns, and it
        // stays inside the stored URL. The timerdb column is read in minutes.
        EvoShopParameters res = new(id, iTipo, urlBuilder?.Uri.ToString() ?? shopurl)
        {
            AutoSync = await reader.GetNullableFieldValueAsync<bool?>("autosync", cancellationToken).ConfigureAwait(false) ?? false,
            Listino = await reader.GetNullableFieldValueAsync<int?>("listino", cancellationToken).ConfigureAwait(false) ?? 0,
            Delay = TimeSpan.FromMinutes(await reader.GetNullableFieldValueAsync<int?>("timerdb", cancellationToken).ConfigureAwait(false) ?? 0),
            PreferAlfanumerico = await reader.GetNullableFieldValueAsync<bool?>("codice", cancellationToken).ConfigureAwait(false) ?? false,
            DisplayName = await reader.GetNullableFieldValueAsync<string>("shopname", cancellationToken).ConfigureAwait(false),
            User = urlBuilder?.UserName is { Length: > 0 } and var username
                ? username
                : await reader.GetNullableFieldValueAsync<string>("hostUser", cancellationToken).ConfigureAwait(false),
            Password = urlBuilder?.Password is { Length: > 0 } and var password
                ? password
                : await reader.GetNullableFieldValueAsync<string>("hostPassword", cancellationToken).ConfigureAwait(false) is { Length: > 0 } and var hostPassword
                    ? hostPassword
                    : await reader.GetNullableFieldValueAsync<string>("shopPanelUrl", cancellationToken).ConfigureAwait(false),
            ConfigurationPath = evoSession.GetAzPath("eCommerce", $"CalvoVo[{id}].ini"),
        };

        return res;
    }

    /// <summary>
    /// Replaces the generated member list. Its fields are written in a fixed order and end with
    /// Url, so printing throws whenever Url does.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Id = ");
        builder.Append(Id.ToString());
        builder.Append(", Tipo = ");
        builder.Append(Tipo.ToString());
        builder.Append(", User = ");
        builder.Append((object)User);
        builder.Append(", Password = ");
        builder.Append((object)Password);
        builder.Append(", DisplayName = ");
        builder.Append((object)DisplayName);
        builder.Append(", PreferAlfanumerico = ");
        builder.Append(PreferAlfanumerico.ToString());
        builder.Append(", Delay = ");
        builder.Append(Delay.ToString());
        builder.Append(", Listino = ");
        builder.Append(Listino.ToString());
        builder.Append(", AutoSync = ");
        builder.Append(AutoSync.ToString());
        builder.Append(", ConfigurationPath = ");
        builder.Append(ConfigurationPath.ToString());
        builder.Append(", Url = ");
        builder.Append((object)Url);
        return true;
    }

    /// <summary>
    /// Falls back to the URL host when there is no display name.
    /// </summary>
    public override string ToString() => DisplayName ?? Url.Host;
}
