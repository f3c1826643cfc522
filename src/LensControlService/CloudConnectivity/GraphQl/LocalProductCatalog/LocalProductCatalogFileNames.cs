/*
 * Exact, case-sensitive file names the catalog reader looks for in each pid folder.
 */
namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog
{
	public class LocalProductCatalogFileNames
	{
		public const string Firmware = "dfu.zip";

		public const string RulesJson = "rules.json";
	}
}
