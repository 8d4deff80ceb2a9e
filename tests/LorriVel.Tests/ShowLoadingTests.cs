/*
 * Writes a show archive as a zip holding show.json and figures/beam.alsf, then loads it with
 * AlssShowLoader. The tests check the loaded show and the error raised for a file that is not an
 * archive. They also check FigureCacheService's frame selection, and that PreviewComposer marks a
 * figure loaded only after the cache has read it in the background. Each test works in its own
 * temporary folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text.Json;
using LorriVel.Models;
using LorriVel.Services;

namespace LorriVel.Tests;

public sealed class ShowLoadingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("LorriVelShow").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task LoadAsync_ReadsTheShowArchive()
    {
        var show = await new AlssShowLoader().LoadAsync(WriteShow());

        Assert.Equal("Testshow", show.DisplayName);
        Assert.Equal(AlssSourceFormat.StandardPlayback, show.SourceFormat);
        Assert.Equal(12, show.Timeline.DurationSeconds);
        Assert.Equal(2, show.EffectiveLaserCount);
        Assert.Equal(3, show.Timeline.Events.Count);
        // Comes from CreationLicenseMode "Licensed" in the archive's protection section.
        Assert.True(show.HasLicensedCreation);
    }

    [Fact]
    public async Task LoadAsync_FailsWithAMessage_ForAFileThatIsNoShowArchive()
    {
        var path = Path.Combine(_folder, "kaputt.alss");
        // Plain text rather than a zip; the resulting error must name the file.
        File.WriteAllText(path, "keine Show");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new AlssShowLoader().LoadAsync(path));
        Assert.Contains("kaputt.alss", error.Message);
    }

    [Fact]
    public async Task Compose_ShowsTheEmbeddedFigureFrame_OnceTheCacheHasLoadedIt()
    {
        var show = await new AlssShowLoader().LoadAsync(WriteShow());
        var assets = new ShowAssetResolver();
        assets.SetShow(show);
        var composer = new PreviewComposer(assets, new FigureCacheService());
        composer.SetShow(show);
        var loaded = new TaskCompletionSource();

        // At 1.25 s only the event that starts at 1 s on projector 1 is running. The first call
        // returns that figure unloaded, and the callback fires once the cache has read it.
        var first = composer.Compose(show, 1.25, () => loaded.TrySetResult());
        Assert.False(first.FiguresByLaser[1].Single().IsLoaded);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var figure = composer.Compose(show, 1.25, () => { }).FiguresByLaser[1].Single();

        Assert.True(figure.IsLoaded);
        Assert.Equal("beam.alsf", figure.Name);
        // The event has run 0.25 s, which at the figure's 10 fps lands on frame 2 of its four.
        Assert.Equal(2, figure.Frame.Index);
    }

    [Fact]
    public void SelectFrame_WrapsLoopingFigures_AndHoldsTheLastFrameOtherwise()
    {
        // With frame rate 0 the durations decide the timing: 100, 200 and 300 ms make a 600 ms
        // cycle.
        var figure = Figure(0, 100, 200, 300);

        // 650 ms is past the 600 ms end, so a figure that does not loop holds its last frame.
        Assert.Equal(2, FigureCacheService.SelectFrame(figure, 0.65, 1)!.Index);
        figure.Loop = true;
        // Looping wraps 650 ms around to 50 ms, which falls inside the first frame.
        Assert.Equal(0, FigureCacheService.SelectFrame(figure, 0.65, 1)!.Index);
        Assert.Equal(1, FigureCacheService.SelectFrame(figure, 0.25, 2)!.Index);
    }

    private static AlsfDocument Figure(double frameRateFps, params int[] durationsMs) => new()
    {
        Name = "Beam",
        FrameRateFps = frameRateFps,
        Frames = durationsMs.Select((duration, index) => new AlsfFrame { Index = index, DurationMs = duration }).ToList()
    };

    private string WriteShow()
    {
        var path = Path.Combine(_folder, "testshow.alss");
        var envelope = new AlssEnvelope
        {
            Manifest = new AlssManifest { ShowName = "Testshow", AudioFileName = "musik.mp3", LaserCount = 2 },
            Protection = new AlssProtection { CreationLicenseMode = "Licensed" },
            Timeline = new AlssTimeline
            {
                DurationSeconds = 12,
                LaserCount = 2,
                AudioFileName = "musik.mp3",
                Events =
                [
                    new AlssTimelineEvent { TimeSeconds = 3, DurationSeconds = 2, ProjectorIndex = 0, FigureFile = "beam.alsf" },
                    new AlssTimelineEvent { TimeSeconds = 1, DurationSeconds = 2, ProjectorIndex = 1, FigureFile = "beam.alsf" },
                    new AlssTimelineEvent { TimeSeconds = 5, DurationSeconds = 1, ProjectorIndex = 1, FigureFile = "beam.alsf" }
                ]
            }
        };
        // The archive is disposed as the method returns, which writes the zip out before the
        // loader opens it.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        WriteEntry(archive, "show.json", envelope);
        // Ten frames per second, with four frames of 40 ms each.
        WriteEntry(archive, "figures/beam.alsf", Figure(10, 40, 40, 40, 40));
        return path;
    }

    private static void WriteEntry<T>(ZipArchive archive, string name, T value)
    {
        using var stream = archive.CreateEntry(name).Open();
        // Uses default serializer options, so property names are written as declared.
        JsonSerializer.Serialize(stream, value);
    }
}
