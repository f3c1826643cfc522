/*
 * Defines two constant labels naming client family groups.
 */
namespace LensControlService.Interfaces.ClientContext
{
	public static class Family
	{
		public const string RoomPc = "Room PC Family";
		public const string LensApp = "Lens App Family";
	}
}
