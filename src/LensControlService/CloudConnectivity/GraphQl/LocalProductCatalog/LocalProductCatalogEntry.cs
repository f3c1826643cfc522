/*
 * One pid's catalog entry: the local firmware archive path plus its parsed rules file.
 */
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog
{
	public class LocalProductCatalogEntry
	{
		public string PathToFirmwareFile { get; set; } = string.Empty;

		public RulesJson? Rules { get; set; }
	}
}
