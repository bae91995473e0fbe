using PrinterService.Core.Config;
using PrinterService.Core.Printers;
using Microsoft.Extensions.Logging;

namespace PrinterService.Core;


public class PrinterService
{
    private readonly PrinterApiClient _apiClient;
    private readonly IPrinterService _printerService;
    private readonly PrinterConfiguration _config;
    private readonly ILogger<PrinterService>? _logger;
    private readonly List<Models.FailedPrintJob> _pendingRetryJobs = new List<Models.FailedPrintJob>();
    private readonly object _lockObject = new object();
    private List<Models.PrintJob> _lastFetchedJobs = new List<Models.PrintJob>();
    private readonly object _jobsLockObject = new object();

    public PrinterService(PrinterApiClient apiClient, IPrinterService printerService, PrinterConfiguration config, ILogger<PrinterService>? logger = null)
    {
        _apiClient = apiClient;
        _printerService = printerService;
        _config = config;
        _logger = logger;
    }

    public async Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        _logger?.LogInformation("Authenticating...");
        var result = await _apiClient.AuthenticateAsync(cancellationToken);
        if (result?.Success == true)
        {
            _logger?.LogInformation("Authentication successful. AccountId: {AccountId}", result.AccountId);
            return true;
        }
        _logger?.LogError("Authentication failed: {Error}", result?.Error);
        return false;
    }

    public async Task StartPollingAsync(CancellationToken cancellationToken = default)
    {
        // Authenticate first
        var authenticated = await AuthenticateAsync(cancellationToken);
        if (!authenticated)
        {
            _logger?.LogError("Authentication failed! Cannot start polling.");
            return;
        }

        _logger?.LogInformation("Authentication successful. Starting polling...");

        int consecutiveErrors = 0;
        TimeSpan baseDelay = TimeSpan.FromSeconds(_config.PollingIntervalSeconds);
        TimeSpan maxDelay = TimeSpan.FromSeconds(60); // Maximum 60 seconds
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Fetch all jobs with PENDING status
                var jobs = await _apiClient.GetJobsAsync("PENDING", cancellationToken);
                
                // Update last fetched jobs (thread-safe)
                lock (_jobsLockObject)
                {
                    _lastFetchedJobs = jobs;
                }
                
                // Process newly fetched jobs + retry yapılacak hatalı jobları birlikte
                List<Models.PrintJob> allJobsToProcess;
                lock (_lockObject)
                {
                    allJobsToProcess = new List<Models.PrintJob>();
                    allJobsToProcess.AddRange(jobs);
                    // The retry jobs are copied under the lock so the loop below can run without
                    // holding it, while ProcessJobAsync adds entries to or removes them from the
                    // same list. A retry job that the server still lists as pending is taken once.
                    allJobsToProcess.AddRange(_pendingRetryJobs.Select(f => f.Job).Where(r => !jobs.Any(j => j.Id == r.Id)));
                }
                
                var errorsBeforeCycle = consecutiveErrors;
                foreach (var job in allJobsToProcess)
                {
                    try
                    {
                        await ProcessJobAsync(job, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger?.LogInformation("Job processing cancelled");
                        // Cancellation is rethrown so that the outer catch can end the loop. Any
                        // other exception is counted and the loop moves on to the next job.
                        throw; // Re-throw to exit polling loop
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error processing job {JobId} - continuing with next job", job.Id);
                        // Continue processing other jobs even if one fails
                        consecutiveErrors++;
                    }
                }
                
                // Reset error counter when there were jobs to process and none of them threw
                if (allJobsToProcess.Count > 0 && consecutiveErrors == errorsBeforeCycle)
                {
                    // A cycle in which a job threw keeps the count, so its next cycle backs off;
                    // empty cycles keep the count as it was.
                    consecutiveErrors = 0;
                }
                
                // Calculate delay with exponential backoff on consecutive errors
                // If no jobs and no errors, wait normal interval
                // If there are errors, apply exponential backoff to prevent spam
                var delay = baseDelay;
                if (consecutiveErrors > 0)
                {
                    // Exponential backoff: 2^consecutiveErrors * baseDelay, capped at maxDelay
                    var multiplier = Math.Pow(2, Math.Min(consecutiveErrors, 5)); // Max 2^5 = 32x
                    delay = TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * multiplier);
                    if (delay > maxDelay)
                    {
                        // When PollingIntervalSeconds is above 60, this cap makes the backoff
                        // delay shorter than the normal interval.
                        delay = maxDelay;
                    }
                    _logger?.LogWarning("Consecutive errors: {Count}, using backoff delay: {Delay}ms", 
                        consecutiveErrors, delay.TotalMilliseconds);
                }
                
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogInformation("Polling cancelled");
                break;
            }
            catch (Exception ex)
            {
                // This counts fetch failures and other failures outside the per-job loop. Repeated
                // fetch failures push the delay toward the 60 s cap.
                consecutiveErrors++;
                _logger?.LogError(ex, "Error in polling loop (consecutive errors: {Count})", consecutiveErrors);
                
                // Apply backoff for polling errors
                var delay = baseDelay;
                if (consecutiveErrors > 0)
                {
                    var multiplier = Math.Pow(2, Math.Min(consecutiveErrors, 5));
                    delay = TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * multiplier);
                    if (delay > maxDelay)
                    {
                        delay = maxDelay;
                    }
                    _logger?.LogWarning("Using backoff delay: {Delay}ms", delay.TotalMilliseconds);
                }
                
                // Wait before retrying
                try
                {
                    // This delay gets its own try block, because a cancellation here would
                    // otherwise escape from inside the catch clause and not be caught by the outer
                    // handler.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    _logger?.LogInformation("Polling cancelled during error delay");
                    break;
                }
            }
        }
        
        _logger?.LogInformation("Polling stopped");
    }

    private async Task ProcessJobAsync(Models.PrintJob job, CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Processing job {JobId} of type {JobType}", job.Id, job.Type);

        byte[]? pdfData = null;
        string? errorMessage = null;
        bool jobSuccess = false;
        
        // Download PDF - handle errors gracefully
        try
        {
            pdfData = await _apiClient.DownloadPdfAsync(job.Id, cancellationToken);
            // A download that returns null or zero bytes is treated the same way as one that
            // throws. Both are reported as failures and neither goes on to printing.
            if (pdfData == null || pdfData.Length == 0)
            {
                _logger?.LogWarning("PDF download failed for job {JobId} - null or empty data", job.Id);
                errorMessage = "PDF download failed: null or empty data";
                jobSuccess = false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PDF download exception for job {JobId}", job.Id);
            errorMessage = $"PDF download exception: {ex.Message}";
            jobSuccess = false;
        }

        // A download cut short by cancellation is no failure of the job: polling stops and the
        // job stays pending on the server.
        cancellationToken.ThrowIfCancellationRequested();

        // If PDF download failed, report error immediately
        if (pdfData == null || pdfData.Length == 0)
        {
            try
            {
                // A failure report that cannot be sent is only logged. The job still goes into the
                // retry list below.
                await _apiClient.CompleteJobAsync(job.Id, false, errorMessage ?? "PDF download failed", cancellationToken);
            }
            catch (Exception completeEx)
            {
                _logger?.LogError(completeEx, "Failed to send completion notification for job {JobId}", job.Id);
            }
            
            // Add to failed jobs regardless of API response
            if (!string.IsNullOrEmpty(errorMessage))
            {
                AddOrUpdateFailedJob(job, errorMessage);
            }
            
            return;
        }

        // Determine printer name - handle errors gracefully
        string printerName;
        try
        {
            // If the job type has no mapping, the first value in PrinterMap is used, and the
            // literal name is used only when the map is empty. With a Dictionary, which entry
            // counts as first is not a contractual order.
            printerName = _config.PrinterMap.ContainsKey(job.Type)
                ? _config.PrinterMap[job.Type]
                : _config.PrinterMap.Values.FirstOrDefault() ?? "Default Printer";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting printer name for job {JobId}", job.Id);
            errorMessage = $"Printer configuration error: {ex.Message}";
            jobSuccess = false;
            
            // Report error and add to failed jobs
            try
            {
                await _apiClient.CompleteJobAsync(job.Id, false, errorMessage, cancellationToken);
            }
            catch (Exception completeEx)
            {
                _logger?.LogError(completeEx, "Failed to send completion notification for job {JobId}", job.Id);
            }
            
            AddOrUpdateFailedJob(job, errorMessage);
            return;
        }

        // Print PDF - handle errors gracefully
        try
        {
            var printSuccess = await _printerService.PrintPdfAsync(pdfData, printerName, cancellationToken);
            
            if (printSuccess)
            {
                jobSuccess = true;
                _logger?.LogInformation("Job {JobId} printed successfully to {PrinterName}", job.Id, printerName);
            }
            else
            {
                _logger?.LogWarning("Printing failed for job {JobId} to {PrinterName} - PrintPdfAsync returned false", 
                    job.Id, printerName);
                // Use Turkish error message format: "Yazdırma başarısız"
                errorMessage = "Yazdırma başarısız";
                jobSuccess = false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected exception during printing for job {JobId} to {PrinterName}", 
                job.Id, printerName);
            errorMessage = $"Printing exception: {ex.Message}";
            jobSuccess = false;
        }
        
        // Always send completion notification, even on failure
        try
        {
            // The server gets a result on every path through this method. jobSuccess is true only
            // when PrintPdfAsync returned true.
            await _apiClient.CompleteJobAsync(job.Id, jobSuccess, errorMessage, cancellationToken);
            
            // Eğer başarılı ise, failed jobs listesinden çıkar
            // Başarısız ise, failed jobs listesine ekle
            if (jobSuccess)
            {
                // The job leaves the retry list only after the server has accepted the success
                // report. If that report throws, a job that was removed earlier would stay in the
                // list and be printed again on the next cycle.
                RemoveFailedJob(job.Id);
                _logger?.LogInformation("Job {JobId} completed successfully", job.Id);
            }
            else
            {
                // Retry girişimleri için
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    AddOrUpdateFailedJob(job, errorMessage);
                }
            }
        }
        catch (Exception completeEx)
        {
            _logger?.LogError(completeEx, "Failed to send completion notification for job {JobId}", job.Id);
            // Even if completion notification fails, add to failed jobs
            if (!jobSuccess && !string.IsNullOrEmpty(errorMessage))
            {
                AddOrUpdateFailedJob(job, errorMessage);
            }
        }
    }
    
    /// <summary>
    /// Başarısız job'u retry listesine ekler veya günceller (thread-safe)
    /// </summary>
    private void AddOrUpdateFailedJob(Models.PrintJob job, string errorMessage)
    {
        // Because entries are matched by job Id, a job has at most one entry, and repeat failures
        // update that entry in place.
        lock (_lockObject)
        {
            // Aynı job zaten varsa, bilgilerini güncelle
            var existingJob = _pendingRetryJobs.FirstOrDefault(f => f.Job.Id == job.Id);
            if (existingJob != null)
            {
                existingJob.ErrorCount++;
                existingJob.LastError = errorMessage;
                // The local clock is recorded for each failure, and the retry logic shown here
                // does not read it.
                existingJob.LastRetryTime = DateTime.Now;
            }
            else
            {
                // Yeni failed job ekle
                _pendingRetryJobs.Add(new Models.FailedPrintJob
                {
                    Job = job,
                    ErrorCount = 1,
                    LastError = errorMessage,
                    LastRetryTime = DateTime.Now
                });
            }
        }
    }
    
    /// <summary>
    /// Başarıyla tamamlanan job'ı failed jobs listesinden çıkarır (thread-safe)
    /// </summary>
    private void RemoveFailedJob(string jobId)
    {
        lock (_lockObject)
        {
            _pendingRetryJobs.RemoveAll(f => f.Job.Id == jobId);
        }
    }
    
    /// <summary>
    /// Retry bekleyen job'ları getirir (thread-safe)
    /// </summary>
    public List<Models.FailedPrintJob> GetPendingRetryJobs()
    {
        lock (_lockObject)
        {
            // This returns a copy of the list, but the FailedPrintJob objects inside are shared
            // and can be changed later by AddOrUpdateFailedJob.
            return _pendingRetryJobs.ToList();
        }
    }
    
    /// <summary>
    /// Failed job'u retry yapar
    /// </summary>
    public async Task RetryJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        Models.FailedPrintJob? failedJob;
        lock (_lockObject)
        {
            // The entry is taken under the lock but used after it is released. If the entry is
            // removed in the meantime, a failed retry adds it back with ErrorCount 1.
            failedJob = _pendingRetryJobs.FirstOrDefault(f => f.Job.Id == jobId);
        }
        
        if (failedJob == null)
        {
            _logger?.LogWarning("Failed job {JobId} not found for retry", jobId);
            return;
        }
        
        _logger?.LogInformation("Retrying job {JobId}", jobId);
        
        // Download PDF again
        var pdfData = await _apiClient.DownloadPdfAsync(failedJob.Job.Id, cancellationToken);
        
        if (pdfData != null && pdfData.Length > 0)
        {
            var printerName = _config.PrinterMap.ContainsKey(failedJob.Job.Type)
                ? _config.PrinterMap[failedJob.Job.Type]
                : _config.PrinterMap.Values.FirstOrDefault() ?? "Default Printer";
            
            // Retry printing
            try
            {
                var success = await _printerService.PrintPdfAsync(pdfData, printerName, cancellationToken);
                
                if (success)
                {
                    await _apiClient.CompleteJobAsync(failedJob.Job.Id, true, null, cancellationToken);
                    RemoveFailedJob(failedJob.Job.Id);
                    _logger?.LogInformation("Job {JobId} retry successful", jobId);
                }
                else
                {
                    _logger?.LogWarning("Job {JobId} retry failed - PrintPdfAsync returned false", jobId);
                    // Use Turkish error message format: "Yazdırma başarısız"
                    AddOrUpdateFailedJob(failedJob.Job, "Yazdırma başarısız");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unexpected exception during job {JobId} retry", jobId);
                AddOrUpdateFailedJob(failedJob.Job, $"Retry exception: {ex.Message}");
            }
        }
        else
        {
            _logger?.LogWarning("PDF download failed for retry job {JobId}", jobId);
            AddOrUpdateFailedJob(failedJob.Job, "PDF download failed");
        }
    }
    
    /// <summary>
    /// Retry bekleyen job'ları temizler (thread-safe)
    /// </summary>
    public void ClearPendingRetryJobs()
    {
        lock (_lockObject)
        {
            _pendingRetryJobs.Clear();
        }
        _logger?.LogInformation("Pending retry jobs cleared");
    }
    
    /// <summary>
    /// Son fetch edilen pending jobları getirir (thread-safe)
    /// </summary>
    public List<Models.PrintJob> GetLastFetchedJobs()
    {
        lock (_jobsLockObject)
        {
            // Callers get a copy of the list, so replacing or iterating it during a poll does not
            // affect what they hold.
            return _lastFetchedJobs.ToList();
        }
    }
    
    /// <summary>
    /// Pending jobları API'den çeker (manuel yenileme için)
    /// </summary>
    public async Task<List<Models.PrintJob>> GetPendingJobsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var jobs = await _apiClient.GetJobsAsync("PENDING", cancellationToken);
            
            // Update last fetched jobs (thread-safe)
            lock (_jobsLockObject)
            {
                _lastFetchedJobs = jobs;
            }
            
            return jobs;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error fetching pending jobs");
            // A fetch error yields an empty list and leaves _lastFetchedJobs as it was, so callers
            // cannot tell an error from having no jobs.
            return new List<Models.PrintJob>();
        }
    }
}
