using Telvizo.Infrastructure.FileSystem;
using Xunit;

namespace Telvizo.Tests;

public class GgufMetadataReaderTests
{
    [Fact]
    public void Reads_architecture_context_quantisation_and_parameters()
    {
        var meta = new GgufMetadataReader().ReadMetadata(Harness.TinyGguf)!;
        Assert.Equal("llama", meta.Architecture);
        Assert.Equal("tiny-random", meta.ModelName);
        Assert.Equal(32768, meta.ContextLength);
        Assert.Equal("F32", meta.QuantType);
        // 2*64*306 embeddings + 2 layers of (4*64*64 + 3*64*128 + 2*64) + 64
        Assert.Equal("121.4K", meta.EstimatedParameters);
    }

    [Fact]
    public void A_file_that_is_not_gguf_gives_null()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not a model file");
        Assert.Null(new GgufMetadataReader().ReadMetadata(path));
    }
}
