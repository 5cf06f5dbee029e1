using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ALVERO.CalvoVo.Model
{
   /// <summary>
   /// Contains basic information about a WooCommerce store.
   /// </summary>
   [JsonSerializable(typeof(WooSystemStatus))]
   public record WooSystemStatus(
      WooSystemStatus.EnvironmentData Environment,
      WooSystemStatus.SettingsData Settings,
      WooSystemStatus.SecurityData Security
   )
   {
      /// <summary>
      /// Holds the order built on the first read of LanguagesIsoOrder and is null until then. Every
      /// later read returns this same array instance, so writing into its elements changes the
      /// order for all callers.
      /// </summary>
      private Primitives.IsoCode[] _langIsoOrder;

      /// <summary>
      /// Compares the record's data members, leaving out the cached language order.
      /// </summary>
      public virtual bool Equals(WooSystemStatus other) =>
         other is not null && (ReferenceEquals(this, other) || (EqualityContract == other.EqualityContract
            && EqualityComparer<IReadOnlyList<PluginData>>.Default.Equals(ActivePlugins, other.ActivePlugins)
            && EqualityComparer<EnvironmentData>.Default.Equals(Environment, other.Environment)
            && EqualityComparer<SettingsData>.Default.Equals(Settings, other.Settings)
            && EqualityComparer<SecurityData>.Default.Equals(Security, other.Security)));

      /// <summary>
      /// Hashes the record's data members, leaving out the cached language order.
      /// </summary>
      public override int GetHashCode() => HashCode.Combine(EqualityContract, ActivePlugins, Environment, Settings, Security);

      /// <summary>
      /// The ISO code corresponding to the store's default language.
      /// </summary>
      /// <returns>
      /// <see cref="Primitives.IsoCode"/>
      /// </returns>
      public Primitives.IsoCode LanguageIsoCode => new(Environment.Language[..2]);

      /// <summary>
      /// A list of ISO codes, in order of preference, where the first is the store's default language,
      /// the second is always English and the third is always Italian.
      /// </summary>
      public Primitives.IsoCode[] LanguagesIsoOrder {
        // Building the order reads LanguageIsoCode, which slices the first two characters of
        // Environment.Language. A Language shorter than two characters throws, and a null one
        // throws as well. For example, "it_IT" gives "it".
        get {
            // CompareExchange with null as both the value and the comparand never changes the
            // field, because it only stores null when the field already holds null. It serves as
            // an atomic read with a full fence, so an array published by another thread is seen
            // fully built.
            var order = Interlocked.CompareExchange(ref _langIsoOrder, null, null);
            // Once the field has been set, every read after that takes this branch and never
            // rebuilds the order.
            if (order != null) {
               return order;
            }

            // The default fallback sequence is:
            // 1. Current language
            // 2. English
            // 3. Italian
            order = [LanguageIsoCode, Primitives.IsoCode.English, Primitives.IsoCode.Italian];
            // Two threads can both find the field empty and each build an array. The exchange
            // stores unconditionally, so the last writer wins. Because Environment can only be set
            // at initialisation, both arrays hold the same codes. For example, "en_US" gives [en,
            // English, Italian], and nothing here removes the repeated language.
            Interlocked.Exchange(ref _langIsoOrder, order);
            // The local array is returned instead of reading the field again, so a caller that
            // raced another thread still gets a complete array, even if it is not the one left in
            // the cache.
            return order;
        }
      }

      /// <summary>
      /// A list of plugins that are active on the store.
      /// </summary>
      [JsonInclude]
      public IReadOnlyList<PluginData> ActivePlugins { get; private init; } = [];

      /// <summary>
      /// Contains basic information about the store's environment.
      /// </summary>
      [JsonInclude]
      public EnvironmentData Environment { get; private init; } = Environment;

      /// <summary>
      /// Contains basic information about the store's settings.
      /// </summary>
      [JsonInclude]
      public SettingsData Settings { get; private init; } = Settings;

      /// <summary>
      /// Contains basic information about the store's security.
      /// </summary>
      [JsonInclude]
      public SecurityData Security { get; private init; } = Security;

      /// <summary>
      /// Information about a WordPress plugin.
      /// </summary>
      [JsonSerializable(typeof(PluginData))]
      public record PluginData(string Id)
      {
         /// <summary>
         /// The ID of the plugin.
         /// </summary>
         /// <remarks>
         /// This is the same ID that you can use in the latest WordPress API endpoints.
         /// </remarks>
         [JsonInclude]
         [JsonPropertyName("plugin")]
         public string Id { get; init; } = Id;

         /// <summary>
         /// The formal name of the plugin.
         /// </summary>
         [JsonInclude]
         public string Name { get; private init; } = string.Empty;

         /// <summary>
         /// The current installed version of the plugin.
         /// </summary>
         [JsonInclude]
         public string Version { get; private init; } = string.Empty;

         /// <summary>
         /// The latest official version released of the plugin.
         /// </summary>
         [JsonInclude]
         public string VersionLatest { get; private init; } = string.Empty;

         /// <summary>
         /// The URL of the plugin page on WordPress.org.
         /// </summary>
         [JsonInclude]
         public string Url { get; private init; } = string.Empty;

         /// <summary>
         /// The name of the plugin's author.
         /// </summary>
         [JsonInclude]
         public string AuthorName { get; private init; } = string.Empty;

         /// <summary>
         /// The URL of the plugin's author website.
         /// </summary>
         [JsonInclude]
         public string AuthorUrl { get; private init; } = string.Empty;

         /// <summary>
         /// Indicates whether the plugin is network-activated in a multisite installation.
         /// </summary>
         [JsonInclude]
         public bool NetworkActivated { get; private init; }
      }

      /// <summary>
      /// Contains basic information about the store's environment.
      /// </summary>
      [JsonSerializable(typeof(EnvironmentData))]
      public record EnvironmentData() {
         /// <summary>
         /// The ISO code of the store's default frontend language.
         /// </summary>
         /// <remarks>
         /// This is an WordPress specific ISO, where the first two characters are the 
         /// language/regional code, while the last two are the characters of the country which 
         /// recognizes the language. However, we only need the part before the underscore.
         /// See: https://wordpress.org/documentation/article/installing-wordpress-in-your-language/
         /// See: https://getpolylang.com/tutorial/wordpress-translation/
         /// See: https://en.wikipedia.org/wiki/IETF_language_tag
         /// </remarks>
         [JsonInclude]
         public string Language { get; private init; } = "it_IT";

         /// <summary>
         /// Indicates whether WordPress is in debug mode.
         /// </summary>
         /// <remarks>
         /// Debug is set by the `WP_DEBUG` constant in `wp-config.php` file.
         /// </remarks>
         [JsonInclude]
         public bool WpDebugMode { get; private init; }

         /// <summary>
         /// The version of WooCommerce.
         /// </summary>
         [JsonInclude]
         public string Version { get; private init; } = string.Empty;

         /// <summary>
         /// The version of WordPress.
         /// </summary>
         [JsonInclude]
         public string WpVersion { get; private init; } = string.Empty;

         /// <summary>
         /// The version of PHP running on the store.
         /// </summary>
         [JsonInclude]
         public string PhpVersion { get; private init; } = string.Empty;

         /// <summary>
         /// The version of MySQL running on the store.
         /// </summary>
         [JsonInclude]
         public string MysqlVersionString { get; private init; } = string.Empty;

         /// <summary>
         /// The version of the server running the store.
         /// </summary>
         [JsonInclude]
         public string ServerInfo { get; private init; } = string.Empty;

         /// <summary>
         /// The `max_execution_time` directive in the PHP runtime.
         /// </summary>
         /// <seealso href="https://www.php.net/manual/en/info.configuration.php#ini.max-input-time"/>
         /// <seealso href="https://stackoverflow.com/questions/1007927/what-happens-if-max-execution-time-passes"/>
         [JsonInclude]
         public int PhpMaxExecutionTime { get; private init; }

         /// <summary>
         /// The `post_max_size` directive in the PHP runtime.
         /// </summary>
         /// <seealso href="https://www.php.net/manual/en/ini.core.php#ini.post-max-size"/>
         [JsonInclude]
         public long PhpPostMaxSize { get; private init; }

         /// <summary>
         /// The max file upload size allowed for media.
         /// </summary>
         /// <remarks>
         /// A value of 0 means no limit.
         /// </remarks>
         [JsonInclude]
         public long MaxUploadSize { get; private init; }

         /// <summary>
         /// The sum of the `WP_MEMORY_LIMIT` constant (ignoring `_ADMIN` one) and
         /// the `memory_limit` directive in the PHP runtime.
         /// </summary>
         /// <remarks>
         /// A value of 0 means no limit.
         /// </remarks>
         [JsonInclude]
         public long WpMemoryLimit { get; private init; }
      }

      /// <summary>
      /// Contains basic information about the store's settings.
      /// </summary>
      [JsonSerializable(typeof(SettingsData))]
      public record SettingsData() {

         /// <summary>
         /// The ISO code of the store visitors' default currency.
         /// </summary>
         [JsonInclude]
         public string Currency { get; private init; } = string.Empty;

         /// <summary>
         /// The default number of decimals to display within values.
         /// </summary>
         [JsonInclude]
         public int NumberOfDecimals { get; private init; } = 2;
      }


      /// <summary>
      /// Contains basic information about the store's security.
      /// </summary>
      /// <remarks>
      /// We are less interested in this category, since we do not receive official security reports from WooCommerce.
      /// The ones who need this are the users.
      /// </remarks>
      [JsonSerializable(typeof(SecurityData))]
      public record SecurityData() {

         /// <summary>
         /// Indicates whether the site presently has an active SSL certificate.
         /// </summary>
         [JsonInclude]
         public bool SecureConnection { get; private init; }

         /// <summary>
         /// Indicates whether the store instructs WordPress to not log PHP errors.
         /// </summary>
         /// <remarks>
         /// By default they are still occurring, but not logged for the public to read and abuse.
         /// </remarks>
         [JsonInclude]
         public bool HideErrors { get; private init; }
      }
   }
}
