/*
 * Holds default postpone counts for updates and applications, both set to minus one.
 */
namespace LensControlService.Utilities
{
    public static class PostponeDefaults
    {
        public const int AllowUpdatePostponeTimes = -1;
        public const int AllowPostponeTimesForApplication = -1;
    }
}
