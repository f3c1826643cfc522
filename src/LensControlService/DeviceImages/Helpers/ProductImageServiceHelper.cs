using LensControlService.DeviceImages.Data;
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.DeviceImages.Helpers;

/// <summary>
/// Helper class for building device images dictionary
/// </summary>
public static class ProductImageServiceHelper
{
    /// <summary>
    /// Builds a dictionary of images (product or device) based on optional color and ear cushion type
    /// </summary>
    public static IEnumerable<ProductImageData> GetImagesWithTags(ProductImageParam param)
    {
        if (param.ProductImages?.Edges is null ||
            param.ProductImages.Edges.Count == 0)
        {
            return Array.Empty<ProductImageData>();
        }

        var sortedProductImages = param.ProductImages.Edges.ToList();
        // Sorts ascending by the "priority" tag, so lower numbers come first. Later steps use
        // TryAdd, so for each key the earliest image in this order wins. List.Sort is not stable,
        // so images with equal priority may swap places.
        sortedProductImages.Sort(SortProductImagesByPriority);

        var filteredProductImages = FilterImagesByColor(param, sortedProductImages);
        var imagesDictionary = BuildImagesDictionary(filteredProductImages, param.EarCushionType);

        return imagesDictionary.Select(i =>
            new ProductImageData
            {
                Key = i.Key,
                Url = i.Value
            })
        .ToArray();
    }

    private static List<ProductImageEdge> FilterImagesByColor(
        ProductImageParam param,
        List<ProductImageEdge> matchedProductImages)
    {
        if (!param.ColorCode.HasValue)
        {
            return matchedProductImages;
        }

        // Mapped colors are tried in order. The first color that matches any image decides the
        // subset. If no color matches, the full sorted list is returned.
        var mappedColors = ColorExtensions.GetMappedColors(param.ColorCode.Value);
        foreach (var color in mappedColors)
        {
            var filteredImages = matchedProductImages
                .Where(edge => IsMatchingColorTag(edge, color))
                .ToList();

            if (filteredImages.Count > 0)
            {
                return filteredImages;
            }
        }

        return matchedProductImages;
    }

    private static Dictionary<string, string> BuildImagesDictionary(
        List<ProductImageEdge> filteredProductImages,
        EarCushionType? earCushionType)
    {
        var imagesDictionary = new Dictionary<string, string>();

        foreach (var edge in filteredProductImages)
        {
            // Untagged images, and images with tags but no cushion or form-factor tag, all share
            // the highest-priority form-factor key.
            if (edge.Node.Tags is null || edge.Node.Tags.Count == 0)
            {
                imagesDictionary.TryAdd(ImageTags.DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY, edge.Node.Url);
                continue;
            }

            // An ear-cushion tag takes precedence over a form-factor tag. Its value is
            // upper-cased, and a null value files the image under "NONE".
            var cushionTag = edge.Node.Tags.FirstOrDefault(tag => tag.Key == "EAR_CUSHION_TYPE");
            if (cushionTag is not null)
            {
                imagesDictionary.TryAdd(cushionTag.Value?.ToUpper() ?? "NONE", edge.Node.Url);
            }
            else if (!AddTagToDictionary(edge, imagesDictionary, ImageTags.DEVICE_SETTING_TAG_KEY_FORM_FACTOR))
            {
                imagesDictionary.TryAdd(ImageTags.DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY, edge.Node.Url);
            }
        }

        if (imagesDictionary.Count == 0)
        {
            imagesDictionary[ImageTags.DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY] = filteredProductImages.FirstOrDefault()?.Node.Url;
        }

        if (earCushionType is not null)
        {
            AddDefaultEarCushionTags(imagesDictionary, earCushionType.Value, filteredProductImages);
        }

        return imagesDictionary;
    }

    private static void AddDefaultEarCushionTags(
        Dictionary<string, string> imagesDictionary,
        EarCushionType earCushionType,
        List<ProductImageEdge> filteredProductImages)
    {
        // Fills only the cushion keys still missing, using the first untagged image. If there is
        // no untagged image, the URL stored is null.
        string[] defaultTags = ["NONE", "ONEAR", "OVEREAR"];

        var defaultUrl = filteredProductImages.FirstOrDefault(x => (x.Node.Tags?.Count ?? 0) == 0)?.Node.Url;

        foreach (var tagId in defaultTags)
        {
            imagesDictionary.TryAdd(tagId, defaultUrl);
        }
    }
    
    private static bool IsMatchingColorTag(ProductImageEdge edge, string color)
    {
        var tags = edge.Node.Tags;
        if (tags is null)
        {
            return false;
        }

        return tags.Any(tag => tag.Key == "COLOR" && tag.Value == color);
    }    

    private static bool AddTagToDictionary(ProductImageEdge edge, Dictionary<string, string> imagesDictionary, string tagKey)
    {
        // Upper-casing makes keys case-insensitive across images. Only the first tag with this key
        // is read.
        var tagValue = edge.Node.Tags?.FirstOrDefault(tag => tag.Key == tagKey)?.Value?.ToUpper();
        if (tagValue is null)
        {
            return false;
        }

        if (!imagesDictionary.ContainsKey(tagValue))
        {
            imagesDictionary[tagValue] = edge.Node.Url;
        }

        return true;
    }

    /// <summary>
    /// Compares product images by priority in ascending order.
    /// </summary>
    /// <remarks>If the priority tag is missing or cannot be parsed into an integer, the priority is treated as 0.</remarks>
    /// <param name="x">The first image edge to compare, which contains a priority tag.</param>
    /// <param name="y">The second image edge to compare, which contains a priority tag.</param>
    /// <returns>A signed integer that indicates the relative order of the priorities of <paramref name="x"/> and <paramref name="y"/>.
    /// Returns a negative value if <paramref name="x"/> has a lower priority than <paramref name="y"/>, zero if they have the same priority, and a positive
    /// value if <paramref name="x"/> has a higher priority than <paramref name="y"/>.</returns>
    private static int SortProductImagesByPriority(ProductImageEdge x, ProductImageEdge y)
    {
        // The key is matched ordinally and case-sensitively. A missing or non-numeric value counts
        // as 0. For example, "2" against a missing tag compares 2 to 0, so the untagged image
        // sorts first.
        var xPriorityString = x.Node.Tags?.FirstOrDefault(tag => tag.Key == "priority")?.Value;
        var xPriority = int.TryParse(xPriorityString, out var xResult) ? xResult : 0;
        
        var yPriorityString = y.Node.Tags?.FirstOrDefault(tag => tag.Key == "priority")?.Value;
        var yPriority = int.TryParse(yPriorityString, out var yResult) ? yResult : 0;

        return xPriority.CompareTo(yPriority);
    }
}
