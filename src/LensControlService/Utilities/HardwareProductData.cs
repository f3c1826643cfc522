
namespace LensControlService.Utilities;
/// <summary>
/// Mutable holder of a product's name, guide links and nested image, support and model data, where
/// every member starts non-null.
/// </summary>
public class HardwareProductData {
    public string ProductName { get; set; } = string.Empty;
    public string QuickStartUrl { get; set; } = string.Empty;
    public string UserGuideUrl { get; set; } = string.Empty;
    public ProductImages ProductImages { get; set; } = new();
    public SupportData SupportData { get; set; } = new();
    public HardwareModel HardwareModel { get; set; } = new();
}
