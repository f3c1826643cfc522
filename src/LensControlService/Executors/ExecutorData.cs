namespace LensControlService.Executors;

// The executor data class is used to store the executor file name.
public class ExecutorData
{
    // The file name of the executor
    public string FileName { get; set; } = string.Empty;
}
