using ALVERO.CalvoVo.Data.Evo.Model;
using Microsoft.Extensions.Configuration;

namespace ALVERO.CalvoVo
{
	/// <summary>
	/// Provides helper methods for working with EvoShopParameters and WooCommerce-specific configuration settings.
	/// </summary>
	public static class EvoShopParametersExtensions
	{
		/// <summary>
		/// Retrieves the maximum number of products per page for WooCommerce API calls from the merchant's configuration.
		/// </summary>
		/// <param name="shopParameters">The shop parameters object containing configuration access.</param>
		/// <param name="defaultValue">The default value to return if the configuration value is not found or invalid (default: 100).</param>
		/// <returns>The maximum number of products per page to request from WooCommerce API.</returns>
		public static int GetWooMaxPerPage(this EvoShopParameters shopParameters, int defaultValue = 100)
		{
			// GetValue falls back to defaultValue only when the key is absent or empty; a present
			// value that cannot be converted to int throws rather than returning the default.
			return shopParameters
				.GetConfiguration()
				.GetSection("WooCommerce")
				.GetValue<int>("MaxPerPage", defaultValue);
		}

		/// <summary>
		/// Shop settings of the [WooCommerce] section of the shop's ini file (its advanced settings).
		/// </summary>
		extension(EvoShopParameters shopParameters)
		{
			/// <summary>
			/// Publishes products without their descriptions and tags.
			/// </summary>
			public bool OmitDetails => shopParameters.GetConfiguration().GetSection("WooCommerce").GetValue<bool>("OmitDetails");

			/// <summary>
			/// Names of the attributes that carry the variant (size) and the colour of the variations.
			/// </summary>
			public string AttrVarTaglieNome => shopParameters.GetConfiguration().GetSection("WooCommerce")["AttrVarTaglieNome"] ?? Model.WooProductAttribute.EvoVarAttrName;

			public string AttrColorsNome => shopParameters.GetConfiguration().GetSection("WooCommerce")["AttrColorsNome"] ?? Model.WooProductAttribute.EvoColorAttrName;

			/// <summary>
			/// Meta data key of the unit of measure of a product.
			/// </summary>
			public string UnitàMeta => shopParameters.GetConfiguration().GetSection("WooCommerce")["UnitaMeta"] ?? "evoUnitaMisura";

			/// <summary>
			/// Meta data key of the formula of a product.
			/// </summary>
			public string FormulaMeta => shopParameters.GetConfiguration().GetSection("WooCommerce")["FormulaMeta"] ?? "evoFormula";

			/// <summary>
			/// How the shop shows the variants of its products (by size or by colour).
			/// </summary>
			public Model.ModelloTaglieColori ModelliTaglieColori => shopParameters.GetConfiguration().GetSection("WooCommerce").GetValue("ModelliTaglieColori", Model.ModelloTaglieColori.Nessuno);
		}
	}
}
