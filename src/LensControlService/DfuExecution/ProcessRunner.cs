namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Class <c>ProcessResults</c> models exit code and std output/error for a given Process
    /// </summary>
    public class ProcessResults
    {
        public int exitCode;
        /// <summary>
        /// Text fields default to empty, so unset output reads as empty, never null.
        /// </summary>
        public string stdOutput = "";
        public string stdError = "";
        public string result = "";
    }
   
}
