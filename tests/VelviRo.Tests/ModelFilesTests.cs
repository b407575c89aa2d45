/*
 * Checks two model-file paths. Importing a model that already sits in the Models folder must leave
 * its bytes in place. The diarization model manager must download whichever embedder variant is
 * selected at the time of each call, which a fake HTTP handler confirms by recording every
 * requested address.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using VelviRo.Core.Models;
using Xunit;

namespace VelviRo.Tests;

public class ModelFilesTests
{
    [Fact]
    public void ImportingAFileAlreadyInTheModelsFolderKeepsIt()
    {
        var data = Directory.CreateTempSubdirectory("velviro-models").FullName;
        var manager = new ModelManager(NullLogger<ModelManager>.Instance, null, data);
        // The Models folder exists here because the ModelManager constructor made it;
        // File.WriteAllBytes creates no folders.
        var model = Path.Combine(data, "Models", "ggml-custom.bin");
        File.WriteAllBytes(model, [1, 2, 3]);

        // Source and destination are the same file, and the import must neither truncate nor
        // remove it.
        manager.ImportModel(model);

        Assert.Equal([1, 2, 3], File.ReadAllBytes(model));
    }

    /// <summary>Answers every request with 2000 bytes and notes which addresses were asked for.</summary>
    private sealed class FileServer : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.ToString());
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[2000]) });
        }
    }

    [Fact]
    public async Task EmbedderDownloadFetchesTheNewlySelectedVariant()
    {
        // Environment variables are process-wide, so the previous XDG_DATA_HOME is restored in
        // finally whatever happens in the test.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("velviro-data").FullName);
        try
        {
            var server = new FileServer();
            var manager = new DiarizationModelManager(NullLogger<DiarizationModelManager>.Instance, new HttpClient(server))
            {
                SelectedEmbeddingModel = SpeakerEmbeddingModel.Fast,
            };
            await manager.DownloadEmbedderModelAsync();

            manager.SelectedEmbeddingModel = SpeakerEmbeddingModel.Precise;
            await manager.DownloadEmbedderModelAsync();

            // One request per call, in order, shows the second download followed the changed
            // selection instead of reusing the first file.
            Assert.Equal([SpeakerEmbeddingModel.Fast.DownloadUrl(), SpeakerEmbeddingModel.Precise.DownloadUrl()], server.Asked);
            Assert.True(manager.IsModelDownloaded(SpeakerEmbeddingModel.Precise));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
