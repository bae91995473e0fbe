/*
 * Wraps a print job server's HTTP endpoints for a printer agent: authenticating, listing jobs by
 * status, downloading a job's PDF, reporting completion, and deleting one or all jobs. Every
 * request goes through one HttpClient that carries the printer credentials as default headers, so
 * each call sends them whether or not AuthenticateAsync ran first. Each method catches all
 * exceptions and non-success status codes, logs them if a logger was supplied, and returns a
 * neutral value (null, an empty list, false or 0) instead of throwing. JSON replies are read
 * case-insensitively, and disposing the client disposes the HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrinterService.Core.Models;

namespace PrinterService.Core;

/// <summary>
/// Client for communicating with the PrintJobService server.
/// </summary>
public class PrinterApiClient : IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this instance. After Dispose, calls throw inside
    /// their try blocks and so return their fallback values.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _printerAuth;
    private readonly string _printerPwd;
    private readonly ILogger<PrinterApiClient>? _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Initialize the API client.
    /// </summary>
    /// <param name="baseUrl">The API base URL</param>
    /// <param name="printerAuth">Printer authentication username</param>
    /// <param name="printerPwd">Printer authentication password</param>
    /// <param name="logger">Optional logger for diagnostics</param>
    public PrinterApiClient(string baseUrl, string printerAuth, string printerPwd, ILogger<PrinterApiClient>? logger = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _printerAuth = printerAuth;
        _printerPwd = printerPwd;
        _logger = logger;

        _httpClient = new HttpClient();
        // These default headers go on every request made through this client, so every endpoint
        // receives the credentials, not only /auth.
        _httpClient.DefaultRequestHeaders.Add("printerAuth", _printerAuth);
        _httpClient.DefaultRequestHeaders.Add("printerPwd", _printerPwd);

        // Case-insensitive matching lets a camelCase reply field such as "deletedCount" bind to
        // the DeletedCount property.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Authenticate with the Print Server.
    /// </summary>
    public async Task<AuthResponse?> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The credentials are also sent in the JSON body, in addition to the default headers.
            var payload = new { printerAuth = _printerAuth, printerPwd = _printerPwd };
            var response = await _httpClient.PostAsJsonAsync($"{_baseUrl}/auth", payload, cancellationToken);
            // The body is read before the status check so that the failure branch can log the
            // server's error text.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // A body that is literally "null" yields null. Malformed JSON throws a
                // JsonException, which the catch below turns into null.
                return JsonSerializer.Deserialize<AuthResponse>(content, _jsonOptions);
            }
            else
            {
                _logger?.LogWarning("Authentication failed: {StatusCode} - {Content}", response.StatusCode, content);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Authentication error");
            // Network failures, cancellation and parse errors all end here, so a null result does
            // not say which one happened.
            return null;
        }
    }

    /// <summary>
    /// Get print jobs from the server.
    /// </summary>
    /// <param name="status">Filter by status (PENDING, IN_PROGRESS, COMPLETED, FAILED)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<List<PrintJob>> GetJobsAsync(string status = "PENDING", CancellationToken cancellationToken = default)
    {
        try
        {
            // The status is placed in the query string exactly as given, for example
            // "jobs?status=PENDING" with the default.
            var url = $"{_baseUrl}/jobs?status={status}";
            var response = await _httpClient.GetAsync(url, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<JobsResponse>(content, _jsonOptions);
                // A null result and a missing Jobs list both become an empty list. The caller sees
                // the same empty list for no jobs, a refusal or an error.
                return result?.Jobs ?? [];
            }
            else
            {
                _logger?.LogWarning("Get jobs failed: {StatusCode} - {Content}", response.StatusCode, content);
                return [];
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get jobs error");
            return [];
        }
    }

    /// <summary>
    /// Download a PDF file.
    /// </summary>
    /// <param name="jobId">The print job ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<byte[]?> DownloadPdfAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The URL for job "42" is base + "/jobs/42/pdf".
            var url = $"{_baseUrl}/jobs/{jobId}/pdf";
            var response = await _httpClient.GetAsync(url, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // The whole PDF is buffered in memory as one byte array.
                return await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }
            else
            {
                _logger?.LogWarning("Download PDF failed for job {JobId}: {StatusCode}", jobId, response.StatusCode);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Download PDF error for job {JobId}", jobId);
            return null;
        }
    }

    /// <summary>
    /// Report job completion to the server.
    /// </summary>
    /// <param name="jobId">The print job ID</param>
    /// <param name="success">Whether the job was successful</param>
    /// <param name="error">Error message if failed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<bool> CompleteJobAsync(string jobId, bool success, string? error = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // The anonymous object is serialised as {"success":..., "error":...}. When no error is
            // given, error goes out as null.
            var payload = new { success, error };
            var response = await _httpClient.PostAsJsonAsync($"{_baseUrl}/jobs/{jobId}/complete", payload, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<CompleteResponse>(content, _jsonOptions);
                // Returns true only when the HTTP status succeeds and the body also reports
                // Success true. A missing or null field gives false.
                return result?.Success == true;
            }
            else
            {
                _logger?.LogWarning("Complete job failed for {JobId}: {StatusCode} - {Content}", jobId, response.StatusCode, content);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Complete job error for {JobId}", jobId);
            return false;
        }
    }

    /// <summary>
    /// Delete a single print job from the server.
    /// </summary>
    /// <param name="jobId">The print job ID to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<bool> DeleteJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{_baseUrl}/jobs/{jobId}";
            var response = await _httpClient.DeleteAsync(url, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeleteResponse>(content, _jsonOptions);
                // As with completion, both the HTTP status and the body's Success flag must be
                // positive.
                return result?.Success == true;
            }
            else
            {
                _logger?.LogWarning("Delete job failed for {JobId}: {StatusCode} - {Content}", jobId, response.StatusCode, content);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Delete job error for {JobId}", jobId);
            return false;
        }
    }

    /// <summary>
    /// Delete all pending print jobs from the server.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of deleted jobs</returns>
    public async Task<int> DeleteAllPendingJobsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A DELETE on the jobs collection URL with no status filter. The server decides which
            // jobs are removed, and the count comes from its reply.
            var url = $"{_baseUrl}/jobs";
            var response = await _httpClient.DeleteAsync(url, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeleteAllResponse>(content, _jsonOptions);
                // A missing count becomes 0, which looks the same as a failed request.
                return result?.DeletedCount ?? 0;
            }
            else
            {
                _logger?.LogWarning("Delete all jobs failed: {StatusCode} - {Content}", response.StatusCode, content);
                return 0;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Delete all jobs error");
            return 0;
        }
    }

    public void Dispose()
    {
        // Releases the owned HttpClient. Later calls on this instance fail and return their
        // fallback values.
        _httpClient?.Dispose();
    }
}
