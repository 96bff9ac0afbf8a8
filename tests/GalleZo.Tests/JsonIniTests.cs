using norveRio;
using Xunit;

namespace GalleZo.Tests;

public class JsonIniTests
{
    public class Sample
    {
        public string? name { get; set; }
        public int count { get; set; }
        public bool flag { get; set; }
    }

    [Fact]
    public void json_leaves_out_defaults_and_reads_back()
    {
        // count 0 and flag false are left out as defaults. The Hangul character is written
        // unescaped.
        Assert.Equal("{\"name\":\"가\"}", wJson.serialize(new Sample { name = "가" }));
        // The trailing comma is accepted on reading.
        Assert.True(wJson.deserialize(out Sample sample, "{\"name\":\"b\",\"count\":3,}"));
        Assert.Equal(("b", 3), (sample!.name, sample.count));
        // A JSON null yields false, not a default object.
        Assert.False(wJson.deserialize(out Sample _, "null"));
        // A truncated object yields false rather than throwing.
        Assert.False(wJson.deserialize(out Sample _, new byte[] { (byte)'{' }, 5));
    }

    [Fact]
    public void ini_merges_sections_keeps_every_value_and_joins_wrapped_inf_lines()
    {
        // [A] and [a] merge into one section. Both values of k are kept in order. The quotes
        // around "v 1" are removed, the ; line is skipped and the backslash joins "1" with the
        // next line.
        var sections = wIniParser.parseText("x=0\n[A]\nk = \"v 1\"\n; c\n[a]\nK=v2\n[B]\nw=1 \\\n2\n", true);
        Assert.Equal(new[] { "v 1", "v2" }, sections["A"].keyValues["k"]);
        Assert.Equal("v 1", sections["a"].getFirst("K"));
        Assert.Equal("12", sections["B"].getFirst("w"));
        // There are two sections: the merged A/a and B. The key before any header adds no section.
        Assert.Equal(2, sections.Count);
    }
}

/// <summary>
/// Registers a shared converter, so it runs alone: no other test reads wJson.converters meanwhile.
/// </summary>
[CollectionDefinition(nameof(JsonConverterTests), DisableParallelization = true)]
[Collection(nameof(JsonConverterTests))]
public class JsonConverterTests
{
    public record Mark(int value);

    class MarkConverter : System.Text.Json.Serialization.JsonConverter<Mark>
    {
        public override Mark Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) => new(reader.GetInt32());
        public override void Write(System.Text.Json.Utf8JsonWriter writer, Mark value, System.Text.Json.JsonSerializerOptions options) => writer.WriteNumberValue(value.value);
    }

    [Fact]
    public void the_same_options_serve_twice_with_a_shared_converter()
    {
        var converter = new MarkConverter();
        wJson.converters.Add(converter);
        try
        {
            var options = new System.Text.Json.JsonSerializerOptions();
            // The same options object is used twice, so the shared converter has to serve again
            // once those options are in use.
            Assert.Equal("7", wJson.serialize(new Mark(7), options));
            Assert.Equal("8", wJson.serialize(new Mark(8), options));
        }
        finally
        {
            // The converter is removed even on failure, so no later test sees it.
            wJson.converters.Remove(converter);
        }
    }
}
