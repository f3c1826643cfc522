/*
 * Returns random integers from minValue inclusive up to maxValue exclusive, all drawn from one
 * shared generator.
 */
namespace LensControlService.CloudConnectivity.GraphQl
{
	static class Jitterer
	{
		static private readonly Random random = new();

		public static int Next(int minValue, int maxValue)
		{
			return random.Next(minValue, maxValue);
		}
	}
}
