/*
 * Declares three compressions of log file sets, each returned as a MemoryStream.
 */
using System.IO;

namespace LensControlService.Interfaces
{
	public interface ILogFileCompressor
	{
		MemoryStream CompressLatestLogFiles();
		MemoryStream CompressTC10LogFiles();
		MemoryStream CompressMIRIVOLogFiles();
	}
}
