using Lorvodor.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvodor.Tests;

/// <summary>The cloud's stand-in, running in-process on 127.0.0.1, with the requests it saw.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _web;

    public Uri Url { get; }
    public List<string> Requests { get; } = [];

    /// <summary>When set, the first request it accepts is answered with <see cref="FailWith"/> instead of served.</summary>
    public Func<HttpRequest, bool>? FailOnce { get; set; }
    public int FailWith { get; set; } = StatusCodes.Status503ServiceUnavailable;

    private StandIn(WebApplication app, Uri url)
    {
        _app = app;
        Url = url;
        _web = new HttpClient { BaseAddress = url };
    }

    public static async Task<StandIn> StartAsync()
    {
        var app = CloudStandIn.CloudStandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        StandIn? standIn = null;
        app.Use(async (context, next) =>
        {
            lock (standIn!.Requests) standIn.Requests.Add($"{context.Request.Method} {context.Request.Path}");
            if (standIn.FailOnce is { } fail && fail(context.Request))
            {
                standIn.FailOnce = null;
                context.Response.StatusCode = standIn.FailWith;
                return;
            }
            await next(context);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return standIn = new StandIn(app, new Uri(address + "/"));
    }

    /// <summary>How many requests matched the pattern, "*" standing for an id.</summary>
    public int Count(string request)
    {
        var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(request).Replace(@"\*", "[0-9]+") + "$";
        lock (Requests) return Requests.Count(r => System.Text.RegularExpressions.Regex.IsMatch(r, pattern));
    }

    /// <summary>What the signed-in player does on the page the app opens.</summary>
    public async Task ApproveAsync(string code) =>
        (await _web.GetAsync("?vincular=" + code)).EnsureSuccessStatusCode();

    public async Task RevokeAsync(long deviceId) =>
        (await _web.PostAsync($"mis-dispositivos/{deviceId}/revocar", null)).EnsureSuccessStatusCode();

    /// <summary>A client with the token of a device linked just now.</summary>
    public async Task<HttpApexClient> LinkedClientAsync()
    {
        var link = new DeviceLinkClient(_web);
        var start = await link.StartAsync("tests");
        await ApproveAsync(start.Code);
        var token = await link.WaitForTokenAsync(start, TimeSpan.FromMilliseconds(50));
        return new HttpApexClient(_web, () => Task.FromResult(token!));
    }

    public async ValueTask DisposeAsync()
    {
        _web.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
