using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Telvizo.Core.Models;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// An ONNX variant group (FP16, FP32, Q4F16, etc.)
/// </summary>
public record HfOnnxVariant(
    string Subdirectory,
    string Label,
    long TotalSize,
    int FileCount,
    IReadOnlyList<HfFileInfo> Files);

/// <summary>
/// A detected model component with its source file and type classification.
/// </summary>
public partial class HfSelectableFile : ObservableObject
{
    public HfFileInfo File { get; }
    public string FileName => Path.GetFileName(File.Path);
    public string ComponentType { get; }
    public long Size => File.Size;

    [ObservableProperty] private bool _isSelected;

    public HfSelectableFile(HfFileInfo file, string componentType, bool isSelected = false)
    {
        File = file;
        ComponentType = componentType;
        _isSelected = isSelected;
    }

    /// <summary>
    /// Classifies a file path into a Telvizo component type based on naming patterns and directory structure.
    /// </summary>
    public static string DetectComponentType(string filePath, long sizeBytes = 0)
    {
        // Lower-casing first makes every match case-insensitive. The folder checks look for
        // forward slashes, so a path using backslashes only matches on its file name.
        var lower = filePath.ToLowerInvariant();
        var fileName = Path.GetFileName(lower);

        // Check filename patterns first (most specific)
        if (fileName.Contains("clip_l") || fileName.Contains("clip-l")) return "CLIP-L";
        // A path containing "text_encoder/" with neither numbered folder is the first encoder.
        // This runs after the clip_l check but before the clip_g and t5 checks, so a CLIP-G or T5
        // file inside that folder still reports CLIP-L.
        if (lower.Contains("text_encoder/") && !lower.Contains("text_encoder_2/") && !lower.Contains("text_encoder_3/")) return "CLIP-L";
        if (fileName.Contains("clip_g") || fileName.Contains("clip-g")) return "CLIP-G";
        if (fileName.Contains("t5xxl") || fileName.Contains("t5-xxl") || fileName.Contains("t5_xxl")) return "T5-XXL";
        if (lower.Contains("text_encoder_2/"))
        {
            // text_encoder_2 can be CLIP-G (~1.4GB) or T5-XXL (~4-9GB)
            return sizeBytes >= 4L * 1024 * 1024 * 1024 ? "T5-XXL" : "CLIP-G";
        }
        if (lower.Contains("text_encoder_3/")) return "CLIP-G"; // SD 3.5 third encoder
        if (fileName.Contains("vae") || fileName == "ae.safetensors")
        {
            // A name such as "taesd_vae" falls through here so it can reach the TAESD branch. If
            // the file sits inside a "vae/" folder, it is still reported as VAE.
            if (!fileName.Contains("taesd")) return "VAE";
        }
        if (lower.Contains("vae/")) return "VAE";
        if (fileName.Contains("taesd")) return "TAESD";

        // Default to main model
        return "Model";
    }
}

/// <summary>
/// A recommended HuggingFace repository to browse.
/// </summary>
public record RecommendedModel(string RepoId, string DisplayName, string Description);
