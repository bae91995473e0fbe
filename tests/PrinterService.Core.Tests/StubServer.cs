/*
 * Hosts the job server in-process for tests. It listens on port 0 so the system picks a free
 * loopback port, and it reads the real address back after start. Its helpers add jobs and list
 * them by status through an HttpClient that sends the accepted credential headers. InitializeAsync
 * must run before BaseUrl or the helpers are used.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace PrinterService.Core.Tests;

/// <summary>
/// Runs the print-job server stand-in on a free loopback port, signed for agent/secret.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public const string Auth = "agent";
    public const string Pwd = "secret";

    private readonly WebApplication _app = PrintJobServer.Create(
        ["--urls", "http://127.0.0.1:0", "--printerAuth", Auth, "--printerPwd", Pwd, "--Logging:LogLevel:Default=Warning"]);
    private readonly HttpClient _http = new();

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        BaseUrl = _app.Urls.First() + "/api/printer";
        _http.DefaultRequestHeaders.Add("printerAuth", Auth);
        _http.DefaultRequestHeaders.Add("printerPwd", Pwd);
    }

    public async Task<string> AddJobAsync(string type, byte[] pdf)
    {
        var response = await _http.PostAsync($"{BaseUrl}/jobs?type={type}", new ByteArrayContent(pdf));
        // The server answers with the new job's id, which the tests use to identify the job later.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The server's own record of the jobs with a status, as (id, error) pairs.
    /// </summary>
    public async Task<List<(string Id, string? Error)>> JobsAsync(string status)
    {
        var body = await _http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/jobs?status={status}");
        return body.GetProperty("jobs").EnumerateArray()
            .Select(j => (j.GetProperty("id").GetString()!, j.GetProperty("error").GetString())).ToList();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }
}
