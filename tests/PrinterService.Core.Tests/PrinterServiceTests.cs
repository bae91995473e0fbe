/*
 * Tests PrinterApiClient, PrinterService's polling and retry list, and WindowsPrinterService
 * against an in-process job server, with a recording printer in place of a device. A one-second
 * polling interval keeps the polling tests short. WaitUntil checks a condition every 50 ms for up
 * to 20 seconds, and PollUntil cancels and awaits a polling run before any assertion. Results are
 * read back from the server with StubServer.JobsAsync, so each test checks what the service
 * reported as well as what it printed.
 */
using System.Collections.Concurrent;
using PrinterService.Core.Config;
using PrinterService.Core.Printers;

namespace PrinterService.Core.Tests;

public class PrinterServiceTests : IAsyncLifetime
{
    /// <summary>
    /// A few bytes that start with a PDF header. They are compared byte for byte after download and
    /// after printing.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF-1.4 receipt"u8.ToArray();
    private readonly StubServer _server = new();
    private readonly RecordingPrinter _printer = new();
    /// <summary>
    /// A one-second interval lets several polling cycles pass inside one wait.
    /// </summary>
    private readonly PrinterConfiguration _config = new() { PollingIntervalSeconds = 1 };

    public Task InitializeAsync() => _server.InitializeAsync();

    public Task DisposeAsync() => _server.DisposeAsync();

    /// <summary>
    /// Uses the accepted password by default; passing "wrong" makes the server refuse every call.
    /// </summary>
    private PrinterApiClient Client(string pwd = StubServer.Pwd) => new(_server.BaseUrl, StubServer.Auth, pwd);

    private static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // Past the deadline the failing assert ends the test with "timed out" instead of letting
        // it hang.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Runs the service's polling until the condition holds, then cancels it and waits for it to stop.
    /// </summary>
    private static async Task PollUntil(PrinterService service, Func<Task<bool>> condition)
    {
        using var cts = new CancellationTokenSource();
        var polling = service.StartPollingAsync(cts.Token);
        await WaitUntil(condition);
        cts.Cancel();
        // Awaiting the run makes sure the loop has ended before assertions. If cancelled polling
        // threw, this await would fail the test, so StartPollingAsync must end normally on
        // cancellation.
        await polling;
    }

    [Fact]
    public async Task ApiClient_CallsEachRoute()
    {
        using var client = Client();
        var auth = await client.AuthenticateAsync();
        Assert.True(auth!.Success);
        Assert.Equal(StubServer.Auth, auth.AccountId);

        var id = await _server.AddJobAsync("KITCHEN", Pdf);
        // GetJobsAsync returns only pending jobs: after the job is marked FAILED, the same call
        // gives an empty list.
        var job = Assert.Single(await client.GetJobsAsync());
        Assert.Equal((id, "KITCHEN"), (job.Id, job.Type));
        Assert.Equal(Pdf, await client.DownloadPdfAsync(id));

        Assert.True(await client.CompleteJobAsync(id, false, "paper jam"));
        // The server stores the reported error, so this job reads back as (id, "paper jam").
        Assert.Equal((id, "paper jam"), Assert.Single(await _server.JobsAsync("FAILED")));
        Assert.Empty(await client.GetJobsAsync());

        Assert.True(await client.DeleteJobAsync(id));
        // The second delete gets a 404 from the server, which the client turns into false.
        Assert.False(await client.DeleteJobAsync(id));
        // Downloading a deleted job gives null instead of throwing.
        Assert.Null(await client.DownloadPdfAsync(id));

        await _server.AddJobAsync("BAR", Pdf);
        await _server.AddJobAsync("BILL", Pdf);
        // The two pending jobs are removed, and the server's deletedCount of 2 is returned.
        Assert.Equal(2, await client.DeleteAllPendingJobsAsync());
        Assert.Empty(await client.GetJobsAsync());
    }

    [Fact]
    public async Task ApiClient_WithWrongPassword_IsRefused()
    {
        using var client = Client("wrong");
        await _server.AddJobAsync("KITCHEN", Pdf);
        // With refused credentials the calls return null, an empty list and 0 instead of throwing.
        Assert.Null(await client.AuthenticateAsync());
        Assert.Empty(await client.GetJobsAsync());
        Assert.Equal(0, await client.DeleteAllPendingJobsAsync());
    }

    [Fact]
    public async Task Polling_PrintsEachJobOnItsMappedPrinter_AndReportsCompleted()
    {
        var kitchen = await _server.AddJobAsync("KITCHEN", Pdf);
        var bill = await _server.AddJobAsync("BILL", Pdf);
        using var client = Client();
        var service = new PrinterService(client, _printer, _config);

        await PollUntil(service, async () => (await _server.JobsAsync("COMPLETED")).Count == 2);

        // Jobs are completed in the order they were added.
        Assert.Equal([kitchen, bill], (await _server.JobsAsync("COMPLETED")).Select(j => j.Id));
        // The default configuration is expected to map KITCHEN and BILL to these two printer
        // names.
        Assert.Equal(["Mutfak Yazıcı", "Hesap Yazıcı"], _printer.Printed.Select(p => p.Printer));
        Assert.All(_printer.Printed, p => Assert.Equal(Pdf, p.Data));
        Assert.Empty(service.GetPendingRetryJobs());
    }

    [Fact]
    public async Task FailedPrint_IsReportedFailed_KeptForRetry_ThenRetriedOrCleared()
    {
        // With the printer failing, each job should be reported FAILED with the error "Yazdırma
        // başarısız" and kept in the retry list.
        _printer.Succeeds = false;
        var first = await _server.AddJobAsync("BAR", Pdf);
        var second = await _server.AddJobAsync("KITCHEN", Pdf);
        using var client = Client();
        var service = new PrinterService(client, _printer, _config);

        await PollUntil(service, async () => (await _server.JobsAsync("FAILED")).Count == 2 && service.GetPendingRetryJobs().Count == 2);

        Assert.All(await _server.JobsAsync("FAILED"), j => Assert.Equal("Yazdırma başarısız", j.Error));
        Assert.All(service.GetPendingRetryJobs(), f => Assert.Equal("Yazdırma başarısız", f.LastError));

        _printer.Succeeds = true;
        // A successful retry reports the job COMPLETED with no error and removes it from the list,
        // leaving only the second job.
        await service.RetryJobAsync(first);
        Assert.Equal(second, Assert.Single(service.GetPendingRetryJobs()).Job.Id);
        Assert.Equal((first, null), Assert.Single(await _server.JobsAsync("COMPLETED")));

        // A retry whose PDF can no longer be downloaded stays in the list with that error.
        var errors = service.GetPendingRetryJobs()[0].ErrorCount;
        // Deleting the job on the server makes its PDF download fail during the retry.
        await client.DeleteJobAsync(second);
        await service.RetryJobAsync(second);
        var kept = Assert.Single(service.GetPendingRetryJobs());
        // A failed retry keeps the job, replaces LastError and raises ErrorCount by one, for
        // example from 1 to 2.
        Assert.Equal(("PDF download failed", errors + 1), (kept.LastError, kept.ErrorCount));

        service.ClearPendingRetryJobs();
        Assert.Empty(service.GetPendingRetryJobs());
    }

    [Fact]
    public async Task Polling_RetriesAKeptJob_UntilItPrints()
    {
        _printer.Succeeds = false;
        var id = await _server.AddJobAsync("BILL", Pdf);
        using var client = Client();
        var service = new PrinterService(client, _printer, _config);
        using var cts = new CancellationTokenSource();

        var polling = service.StartPollingAsync(cts.Token);
        // The first failure puts the job in the retry list. After the printer recovers, a later
        // polling cycle retries it without any call from the test.
        await WaitUntil(async () => service.GetPendingRetryJobs().Count == 1);
        _printer.Succeeds = true;
        await WaitUntil(async () => (await _server.JobsAsync("COMPLETED")).Count == 1);
        cts.Cancel();
        await polling;

        Assert.Empty(service.GetPendingRetryJobs());
        Assert.Equal((id, null), Assert.Single(await _server.JobsAsync("COMPLETED")));
    }

    [Fact]
    public async Task GetPendingJobs_FillsLastFetchedJobs()
    {
        var id = await _server.AddJobAsync("KITCHEN", Pdf);
        using var client = Client();
        var service = new PrinterService(client, _printer, _config);
        // The list is empty until a fetch has happened.
        Assert.Empty(service.GetLastFetchedJobs());

        Assert.Equal(id, Assert.Single(await service.GetPendingJobsAsync()).Id);
        Assert.Equal(id, Assert.Single(service.GetLastFetchedJobs()).Id);
        // Fetching the pending jobs does not print them.
        Assert.Empty(_printer.Printed);
    }

    [Fact]
    public async Task Polling_WithWrongCredentials_StopsBeforeItStarts()
    {
        var id = await _server.AddJobAsync("KITCHEN", Pdf);
        using var client = Client("wrong");
        var service = new PrinterService(client, _printer, _config);

        // With no token given, polling must end by itself once authentication fails. WaitAsync
        // fails the test after 20 seconds.
        await service.StartPollingAsync().WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Empty(_printer.Printed);
        // No job was touched, so it is still pending on the server.
        Assert.Equal(id, Assert.Single(await _server.JobsAsync("PENDING")).Id);
    }

    [Fact]
    public async Task WindowsPrinter_RefusesEmptyDataAndAMissingPrinter()
    {
        var printer = new WindowsPrinterService();
        // Uses the real Windows printer service: empty data and an unknown printer name are
        // expected to give false rather than throw.
        Assert.False(await printer.PrintPdfAsync([], "Mutfak Yazıcı"));
        Assert.False(printer.IsPrinterAvailable("No Such Printer"));
        Assert.False(await printer.PrintPdfAsync(Pdf, "No Such Printer"));
    }

    /// <summary>
    /// Records what it is asked to print; the real printer is a device.
    /// </summary>
    private sealed class RecordingPrinter : IPrinterService
    {
        /// <summary>
        /// Volatile because the test changes this flag while the polling thread reads it.
        /// </summary>
        public volatile bool Succeeds = true;
        /// <summary>
        /// A concurrent queue because the polling thread adds entries while the test reads them.
        /// </summary>
        public ConcurrentQueue<(string Printer, byte[] Data)> Printed { get; } = new();

        public Task<bool> PrintPdfAsync(byte[] pdfData, string printerName, CancellationToken cancellationToken = default)
        {
            Printed.Enqueue((printerName, pdfData));
            return Task.FromResult(Succeeds);
        }

        /// <summary>
        /// Every printer counts as available, so jobs always reach PrintPdfAsync.
        /// </summary>
        public bool IsPrinterAvailable(string printerName) => true;

        public List<string> GetAvailablePrinters() => [];
    }
}
