/*
 * Defines four reverse-domain style proxy agent identifiers, one per client kind, which share a
 * prefix and differ only in their last segment.
 */
namespace LensControlService.Interfaces.ClientContext
{
	public static class ProxyAgent
	{
		public const string Mtr = "com.valnenex.lens.proxy.agent.lens.mtr";
		public const string Zoom = "com.valnenex.lens.proxy.agent.lens.zoom";
		public const string PcRoom = "com.valnenex.lens.proxy.agent.lens.pcroom";
		public const string LensDesktop = "com.valnenex.lens.proxy.agent.lens.base";
	}
}
