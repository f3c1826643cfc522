/*
 * Lists ear cushion types, with None for a device that has no cushion.
 */
namespace LensControlService.Utilities.Device
{
    public enum EarCushionType
    {
        None,
        OnEar,
        OverEar
    }
}
