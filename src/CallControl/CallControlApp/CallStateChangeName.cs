namespace CallControl.CallControlApp
{
    /// <summary>
    /// Call state changes the call manager reports to the Lens Control Service, as values of its CallStateName.
    /// </summary>
    public enum CallStateChangeName
    {
        /// <summary>
        /// Each member takes its value from CallStateName, so casting back yields Accept,
        /// InProgress and Ended respectively.
        /// </summary>
        CallConfirmStarted = LensControlService.Utilities.CallStateName.Accept,
        CallInTransaction = LensControlService.Utilities.CallStateName.InProgress,
        CallDisconnected = LensControlService.Utilities.CallStateName.Ended,
    }
}
