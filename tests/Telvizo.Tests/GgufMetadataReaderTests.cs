/*
 * Checks that the GGUF reader returns null, rather than throwing, for a temporary file holding
 * plain text.
 */
using Telvizo.Infrastructure.FileSystem;
using Xunit;

namespace Telvizo.Tests;

public class GgufMetadataReaderTests
{
    [Fact]
    public void A_file_that_is_not_gguf_gives_null()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not a model file");
        Assert.Null(new GgufMetadataReader().ReadMetadata(path));
    }
}
