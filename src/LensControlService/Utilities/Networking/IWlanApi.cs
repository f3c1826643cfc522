using System;

namespace LensControlService.Utilities.Networking
{
    public interface IWlanApi
    {
        /// <summary>
        /// Opens a handle to the server
        /// </summary>
        /// <param name="phClientHandle">The client handle of the session with the wireless service</param>
        /// <returns>Success code or error code</returns>
        int OpenHandle(out nint phClientHandle);

        /// <summary>
        /// Takes the handle from OpenHandle and yields a single interface GUID.
        /// </summary>
        int EnumInterfaces(nint hClientHandle, out Guid interfaceGuid);

        int Scan(nint hClientHandle, Guid interfaceGuid);

        /// <summary>
        /// Pair this with each successful OpenHandle to release the handle.
        /// </summary>
        int CloseHandle(nint hClientHandle);
    }
}
