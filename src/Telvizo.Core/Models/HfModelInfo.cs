using System.Collections.Generic;

namespace Telvizo.Core.Models;

/// <summary>
/// One model of a Hugging Face search result.
/// </summary>
public class HfModelInfo
{
    public string Id { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public List<HfSibling> Siblings { get; set; } = new();
}

/// <summary>
/// One entry of a repository tree listing: a "file" or a "directory".
/// </summary>
public class HfFileInfo
{
    public string Type { get; set; } = "file";
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
}
