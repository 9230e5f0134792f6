using System;
using System.IO;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// Per-user settings; storage folders default under the roaming application data folder.
/// </summary>
public class UserSettings
{
    /// <summary>
    /// Built once per process from the current user's application data folder.
    /// </summary>
    private static readonly string DefaultBase =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvizo");

    /// <summary>
    /// Empty means the user has not set a name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Changing these paths does not move existing files.
    /// </summary>
    public string ModelsPath { get; set; } = Path.Combine(DefaultBase, "models");
    public string ImagesPath { get; set; } = Path.Combine(DefaultBase, "images");
    public string VideosPath { get; set; } = Path.Combine(DefaultBase, "videos");

    /// <summary>When true, the Welcome page is shown on app launch.</summary>
    public bool ShowWelcomeOnStartup { get; set; } = true;

    /// <summary>When true, the Getting Started guide appears once a model is loaded.</summary>
    public bool ShowGettingStarted { get; set; } = true;

    /// <summary>Forwarded to the image sidecar as --clip-on-cpu: keeps CLIP-L on the CPU, freeing VRAM at a CPU conditioning cost.</summary>
    public bool KeepClipOnCpu { get; set; }

    /// <summary>Forwarded to the image sidecar as --vae-on-cpu: decodes on the CPU, avoiding the VRAM spike at the end of generation.</summary>
    public bool KeepVaeOnCpu { get; set; }

    /// <summary>Forwarded to the image sidecar as --vae-tiling: decodes in tiles — less peak VRAM, tiling seams possible.</summary>
    public bool VaeTiling { get; set; }
}
