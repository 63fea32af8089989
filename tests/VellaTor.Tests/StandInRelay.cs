using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RelayServer;

namespace VellaTor.Tests;

/// <summary>The relay stand-in hosted in-process on 127.0.0.1, its data under a fresh temporary work folder.</summary>
internal sealed class StandInRelay : IAsyncDisposable
{
    private StandInRelay(string work, WebApplication app) => (Work, App) = (work, app);

    /// <summary>The test's temporary folder; the relay keeps its data in its "relay" subfolder.</summary>
    public string Work { get; }
    public WebApplication App { get; }
    public string Url => App.Urls.First();
    public RelayState State => App.Services.GetRequiredService<RelayState>();

    public static async Task<StandInRelay> StartAsync(string workPrefix, params string[] options)
    {
        var work = Directory.CreateTempSubdirectory(workPrefix).FullName;
        var app = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(work, "relay"), .. options]);
        await app.StartAsync();
        return new StandInRelay(work, app);
    }

    public void Deconstruct(out string work, out string url, out RelayState state) => (work, url, state) = (Work, Url, State);

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
