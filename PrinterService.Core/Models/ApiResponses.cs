/*
 * Bodies of the job server's JSON answers: sign-in, job list, completion, delete of one job, and
 * the count returned by delete-all.
 */
namespace PrinterService.Core.Models;

/// <summary>
/// Answer of the server's auth call
/// </summary>
public class AuthResponse
{
    public bool Success { get; set; }
    public string? AccountId { get; set; }
    public string? Error { get; set; }
}

public class JobsResponse
{
    public List<PrintJob>? Jobs { get; set; }
}

public class CompleteResponse
{
    public bool Success { get; set; }
}

public class DeleteResponse
{
    public bool Success { get; set; }
}

public class DeleteAllResponse
{
    public int DeletedCount { get; set; }
}
