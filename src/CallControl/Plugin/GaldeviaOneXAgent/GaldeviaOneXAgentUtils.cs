/*
 * Converts between the pipe's raw byte records and the command and event structs. Each conversion
 * marshals through a temporary unmanaged buffer, and the finally blocks free it even when
 * marshalling throws.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.GaldeviaOneXAgent;
public static class GaldeviaOneXAgentUtils
{
  public static byte[] SerializeGaldeviaOneXAgentCommand(GaldeviaOneXAgentCommand galdeviaOneXAgentCommand)
  {
    // For a GaldeviaOneXAgentCommand this is 8: a 4-byte state and a 4-byte callId.
    int size = Marshal.SizeOf(galdeviaOneXAgentCommand);
    byte[] bytes = new byte[size];
    IntPtr ptr = Marshal.AllocHGlobal(size);
    
    try
    {
      Marshal.StructureToPtr(galdeviaOneXAgentCommand, ptr, false);
      Marshal.Copy(ptr, bytes, 0, size);
    }
    finally
    {
      Marshal.FreeHGlobal(ptr);
    }
    
    return bytes;
  }
  
  public static GaldeviaOneXAgentEvent DeserializeGaldeviaOneXAgentEvent(byte[] bytes)
  {
    int size = Marshal.SizeOf<GaldeviaOneXAgentEvent>();
    
    // Only an exact-size buffer is accepted. The pipe client reads exactly this many bytes per
    // record.
    if (bytes.Length != size)
    {
      throw new ArgumentException($"Invalid byte array size. Expected {size}, got {bytes.Length}");
    }
    
    IntPtr ptr = Marshal.AllocHGlobal(size);
    
    try
    {
      Marshal.Copy(bytes, 0, ptr, size);
      return Marshal.PtrToStructure<GaldeviaOneXAgentEvent>(ptr);
    }
    finally
    {
      Marshal.FreeHGlobal(ptr);
    }
  }
}
