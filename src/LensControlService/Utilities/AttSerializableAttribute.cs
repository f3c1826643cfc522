namespace LensControlService.Utilities
{
    /// <summary>Marks an event as one whose content can be serialized, e.g. to persist or forward it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AttSerializableAttribute : Attribute
    {
    }
}
