/*
 * Runs WhisperEngine and StreamingTranscriber against a tiny ggml model that TinyModel writes with
 * seeded random weights. The tests therefore check plumbing, such as language handling, duration
 * and timeline stitching, rather than recognized text. Each test writes its own model into a fresh
 * temporary folder and loads it before transcribing, and TwoSeconds is a shared sine at 16 kHz.
 */
using System.Text;
using VelviRo.Core.Audio;
using VelviRo.Core.Models;
using VelviRo.Core.Transcription;
using Xunit;

namespace VelviRo.Tests;

public class WhisperEngineTests
{
    /// <summary>
    /// Writes an f16 ggml whisper model with one layer each, 8 wide, and seeded random weights: a real
    /// model file that whisper.cpp loads and runs, though it knows no speech.
    /// </summary>
    private static string TinyModel(string dir)
    {
        // Vocabulary size, both context lengths and the mel count are whisper's usual sizes, while
        // the width is only 8 to keep the file small.
        const int vocab = 51865, audioCtx = 1500, textCtx = 448, state = 8, mels = 80;
        var path = Path.Combine(dir, "ggml-tiny-random.bin");
        using var w = new BinaryWriter(File.Create(path));
        var rng = new Random(7);
        w.Write(0x67676d6c);
        // Header values follow whisper.cpp's order: vocabulary, audio context, audio width, heads
        // and layers, then the same for text, then the mel count and a file type of 1 for f16.
        foreach (var h in new[] { vocab, audioCtx, state, 1, 1, textCtx, state, 1, 1, mels, 1 }) w.Write(h);
        // The mel filter table follows: its row count, 201 columns, then every entry set to 0.01.
        w.Write(mels);
        w.Write(201);
        for (var i = 0; i < mels * 201; i++) w.Write(0.01f);
        w.Write(1); // one token text, the blank that decoding suppresses; whisper names the rest itself
        w.Write(1);
        w.Write((byte)' ');
        // Writes one tensor record: dimension count, name length, type flag, each dimension, the
        // name, then as many values as the dimensions multiply to. The values come from the shared
        // seeded generator, so the weights depend on the order of the calls below.
        void Tensor(string name, params int[] ne)
        {
            var f16 = ne.Length > 1 && name.EndsWith(".weight"); // an f16 model keeps biases, norms and positions in f32
            w.Write(ne.Length);
            w.Write(name.Length);
            w.Write(f16 ? 1 : 0);
            foreach (var n in ne) w.Write(n);
            w.Write(Encoding.ASCII.GetBytes(name));
            for (int i = 0, count = ne.Aggregate((a, b) => a * b); i < count; i++)
            {
                var value = (float)rng.NextDouble() - 0.5f;
                if (f16) w.Write((Half)value);
                else w.Write(value);
            }
        }
        void Block(string prefix, bool cross)
        {
            foreach (var attn in cross ? new[] { "attn", "cross_attn" } : ["attn"])
            {
                Tensor($"{prefix}.{attn}_ln.weight", state);
                Tensor($"{prefix}.{attn}_ln.bias", state);
                foreach (var part in new[] { "query", "key", "value", "out" })
                {
                    Tensor($"{prefix}.{attn}.{part}.weight", state, state);
                    // The key projection is written without a bias.
                    if (part != "key") Tensor($"{prefix}.{attn}.{part}.bias", state);
                }
            }
            Tensor($"{prefix}.mlp_ln.weight", state);
            Tensor($"{prefix}.mlp_ln.bias", state);
            Tensor($"{prefix}.mlp.0.weight", state, 4 * state);
            Tensor($"{prefix}.mlp.0.bias", 4 * state);
            Tensor($"{prefix}.mlp.2.weight", 4 * state, state);
            Tensor($"{prefix}.mlp.2.bias", state);
        }
        // Encoder tensors come first, then the decoder, each with one block; only the decoder
        // block also carries cross-attention.
        Tensor("encoder.positional_embedding", state, audioCtx);
        Tensor("encoder.conv1.weight", 3, mels, state);
        Tensor("encoder.conv1.bias", 1, state);
        Tensor("encoder.conv2.weight", 3, state, state);
        Tensor("encoder.conv2.bias", 1, state);
        Tensor("encoder.ln_post.weight", state);
        Tensor("encoder.ln_post.bias", state);
        Block("encoder.blocks.0", false);
        Tensor("decoder.positional_embedding", state, textCtx);
        Tensor("decoder.token_embedding.weight", state, vocab);
        Tensor("decoder.ln.weight", state);
        Tensor("decoder.ln.bias", state);
        Block("decoder.blocks.0", true);
        return path;
    }

    /// <summary>
    /// 32,000 samples is two seconds at 16 kHz, which the first test reads back as the result's
    /// duration.
    /// </summary>
    private static readonly float[] TwoSeconds = Enumerable.Range(0, 32000).Select(i => 0.3f * MathF.Sin(i * 0.07f)).ToArray();

    [Fact]
    public async Task WavIsTranscribedThroughTheBundledNativeLibrary()
    {
        var dir = Directory.CreateTempSubdirectory("velviro-whisper").FullName;
        var wav = Path.Combine(dir, "speech.wav");
        CallAudioRecorder.WriteWav(wav, TwoSeconds);
        using var engine = new WhisperEngine();

        await engine.LoadModelAsync(TinyModel(dir));
        var result = await engine.TranscribeAsync(await AudioFileProcessor.ExtractAudioAsync(wav),
            new TranscriptionOptions { Language = "de", TemperatureIncrement = 0 });

        Assert.True(engine.IsModelLoaded);
        Assert.Equal("de", result.Language);
        Assert.Equal(2, result.Duration.TotalSeconds, 2);
    }

    [Fact]
    public async Task AutoWithPreferredLanguagesDecodesTheMostProbableOfThem()
    {
        using var engine = new WhisperEngine();
        await engine.LoadModelAsync(TinyModel(Directory.CreateTempSubdirectory("velviro-whisper").FullName));
        var ranked = (await engine.LanguageProbabilitiesAsync(TwoSeconds)).OrderByDescending(p => p.Value).Select(p => p.Key).ToList();

        var result = await engine.TranscribeAsync(TwoSeconds,
            new TranscriptionOptions { PreferredLanguages = [ranked[2], ranked[1]], TemperatureIncrement = 0 });

        Assert.Equal(ranked[1], result.Language);
    }

    [Fact]
    public async Task StreamedWindowsAreStitchedOnTheSessionsTimeline()
    {
        using var engine = new WhisperEngine();
        await engine.LoadModelAsync(TinyModel(Directory.CreateTempSubdirectory("velviro-whisper").FullName));
        // A tone whose period divides the 5 s stride, so the second window hears what the first did.
        var tone = Enumerable.Range(0, 35 * 16000).Select(i => 0.3f * MathF.Sin(i * MathF.PI / 80)).ToArray();
        var stitched = new List<IReadOnlyList<TokenAligner.Token>>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // WindowProduced handler.
        var twoWindows = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var streaming = new StreamingTranscriber(engine, new TranscriptionOptions { Language = "en", TemperatureIncrement = 0 });
        streaming.WindowProduced += (_, _) =>
        {
            stitched.Add(streaming.StitchedTokens);
            if (stitched.Count == 2) twoWindows.TrySetResult();
        };

        streaming.Append(tone);
        streaming.Start();
        await twoWindows.Task.WaitAsync(TimeSpan.FromMinutes(2));

        // The second window's last token must start one 5 s stride after the first window's last
        // token, to three decimals.
        Assert.Equal(stitched[0][^1].StartTime + 5, stitched[1][^1].StartTime, 3);
    }
}
