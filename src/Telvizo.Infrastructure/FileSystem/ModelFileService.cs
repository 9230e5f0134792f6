using Microsoft.Extensions.Logging;

namespace Telvizo.Infrastructure.FileSystem;

/// <summary>
/// File operations on model weights: the app's models folder, sizes and names of model files and
/// ONNX model folders.
/// </summary>
public class ModelFileService
{
    private readonly ILogger<ModelFileService> _logger;

    public ModelFileService(string modelStoragePath, ILogger<ModelFileService> logger)
    {
        ModelStoragePath = modelStoragePath;
        _logger = logger;
    }

    /// <summary>The folder copied and downloaded models are stored in.</summary>
    public string ModelStoragePath { get; private set; }

    public void UpdateStoragePath(string path) => ModelStoragePath = path;

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>Copies a model file into the models folder and returns the copy's path.</summary>
    public async Task<string> CopyModelToStorageAsync(string sourcePath, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ModelStoragePath);
        var destination = Path.Combine(ModelStoragePath, Path.GetFileName(sourcePath));
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destination), StringComparison.Ordinal))
            return destination;

        await using (var source = File.OpenRead(sourcePath))
        await using (var target = File.Create(destination))
        {
            await source.CopyToAsync(target, ct);
        }
        _logger.LogInformation("Copied model {Source} to {Destination}", sourcePath, destination);
        return destination;
    }

    /// <summary>The display name of a model file: its file name without the extension.</summary>
    public string GetModelName(string filePath) => Path.GetFileNameWithoutExtension(filePath);

    public long GetFileSize(string path) => new FileInfo(path).Length;

    /// <summary>The total size of every file under a model folder.</summary>
    public long GetDirectorySize(string path) =>
        new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>Deletes a model file, or a model folder; a path that is neither is left alone.</summary>
    public void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
        else if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
        else
            return;
        _logger.LogInformation("Deleted model weights at {Path}", path);
    }
}
