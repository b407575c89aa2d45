/*
 * Checks the ONNX-based engines against a real but minimal model. IdentityModel builds protobuf
 * bytes for a graph that copies its float input to its output, and ModelFolder writes it under the
 * given file names beside a vocab.json and a tokens.txt. The tests load that folder, or one file
 * in it, into MMSEngine, ParakeetCTCEngine and ParakeetTDTEngine.
 */
using System.Text;
using VelviRo.Core.Transcription;
using Xunit;

namespace VelviRo.Tests;

public class OnnxEngineTests
{
    /// <summary>An ONNX model with one Identity node from float "x" to "y": a real file ONNX Runtime loads.</summary>
    private static byte[] IdentityModel()
    {
        // Writes a length-delimited protobuf field. The tag byte is the field number shifted left
        // three bits with wire type 2. The length is a single byte, so each body must stay under
        // 128 bytes.
        static byte[] Field(int number, byte[] body) => [(byte)(number << 3 | 2), (byte)body.Length, .. body];
        static byte[] Text(int number, string text) => Field(number, Encoding.ASCII.GetBytes(text));
        static byte[] FloatValue(string name) => [.. Text(1, name), .. Field(2, Field(1, [0x08, 1]))];
        var node = Field(1, [.. Text(1, "x"), .. Text(2, "y"), .. Text(4, "Identity")]);
        var graph = Field(7, [.. node, .. Text(2, "g"), .. Field(11, FloatValue("x")), .. Field(12, FloatValue("y"))]);
        return [0x08, 7, .. graph, .. Field(8, [0x10, 13])]; // IR version 7, opset 13
    }

    private static string ModelFolder(params string[] models)
    {
        var dir = Directory.CreateTempSubdirectory("velviro-onnx").FullName;
        foreach (var model in models) File.WriteAllBytes(Path.Combine(dir, model), IdentityModel());
        File.WriteAllText(Path.Combine(dir, "vocab.json"), """{"eng": {"<pad>": 0, "a": 1}}""");
        File.WriteAllText(Path.Combine(dir, "tokens.txt"), "a 0\n<blk> 1\n");
        return dir;
    }

    [Fact]
    public async Task ModelNamedByItsFileFindsItsVocabularyBesideIt()
    {
        // The path names model.onnx itself rather than its folder, and both engines must still
        // find the vocabulary files next to it.
        var model = Path.Combine(ModelFolder("model.onnx"), "model.onnx");
        using var mms = new MMSEngine();
        using var ctc = new ParakeetCTCEngine();

        await mms.LoadModelAsync(model);
        await ctc.LoadModelAsync(model);

        Assert.True(mms.IsModelLoaded);
        Assert.True(ctc.IsModelLoaded);
    }

    [Fact]
    public async Task FailedReloadLeavesNoModelLoaded()
    {
        var single = ModelFolder("model.onnx");
        var tdt = ModelFolder("encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx");
        (ITranscriptionEngine Engine, string Dir)[] engines = [(new MMSEngine(), single), (new ParakeetCTCEngine(), single), (new ParakeetTDTEngine(), tdt)];
        foreach (var (engine, dir) in engines) await engine.LoadModelAsync(dir);
        // Every engine has already loaded, so overwriting the model files with text makes each
        // reload fail while an earlier model was in place.
        File.WriteAllText(Path.Combine(single, "model.onnx"), "not a model");
        File.WriteAllText(Path.Combine(tdt, "encoder.int8.onnx"), "not a model");

        foreach (var (engine, dir) in engines)
        {
            await Assert.ThrowsAnyAsync<Exception>(() => engine.LoadModelAsync(dir));
            // The engine's type name is the failure message, to show which of the three still
            // reports a model.
            Assert.False(engine.IsModelLoaded, engine.GetType().Name);
            engine.Dispose();
        }
    }
}
