/*
 * Holds one file name read from the JSON property "rfilename".
 */
using System.Text.Json.Serialization;

namespace Telvizo.Core.Models;

public class HfSibling
{
    [JsonPropertyName("rfilename")]
    public string Rfilename { get; set; } = string.Empty;
}
