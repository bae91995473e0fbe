// Stand-in for the print-job server that PrinterApiClient talks to, which can't be had here: an
// in-memory job store with the routes the client calls, under /api/printer. The accepted
// credentials come from configuration (--printerAuth NAME --printerPwd PWD).
using System.Text.Json.Serialization;

PrintJobServer.Create(args).Run();

public static class PrintJobServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var printerAuth = app.Configuration["printerAuth"] ?? string.Empty;
        var printerPwd = app.Configuration["printerPwd"] ?? string.Empty;
        var jobs = new List<Job>();
        var api = app.MapGroup("/api/printer");

        api.MapPost("/auth", (Credentials body) =>
            body.PrinterAuth == printerAuth && body.PrinterPwd == printerPwd
                ? Results.Ok(new { success = true, accountId = app.Configuration["accountId"] ?? printerAuth })
                : Results.Json(new { success = false, error = "Invalid printer credentials" }, statusCode: 401));

        var signed = api.MapGroup("/jobs").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            return headers["printerAuth"] == printerAuth && headers["printerPwd"] == printerPwd
                ? await next(context)
                : Results.Json(new { success = false, error = "Invalid printer credentials" }, statusCode: 401);
        });

        signed.MapPost("/", async (string type, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var job = new Job { Id = Guid.NewGuid().ToString("N"), Type = type, Pdf = body.ToArray() };
            lock (jobs) jobs.Add(job);
            return Results.Ok(new { id = job.Id });
        });

        signed.MapGet("/", (string? status) =>
        {
            lock (jobs) return Results.Ok(new { jobs = jobs.Where(j => status == null || j.Status == status).ToList() });
        });

        signed.MapGet("/{id}/pdf", (string id) =>
        {
            lock (jobs) return Find(id) is { } job ? Results.Bytes(job.Pdf, "application/pdf") : Results.NotFound();
        });

        signed.MapPost("/{id}/complete", (string id, Completion body) =>
        {
            lock (jobs)
            {
                if (Find(id) is not { } job) return Results.NotFound();
                job.Status = body.Success ? "COMPLETED" : "FAILED";
                job.Error = body.Error;
                return Results.Ok(new { success = true });
            }
        });

        signed.MapDelete("/{id}", (string id) =>
        {
            lock (jobs) return Find(id) is { } job && jobs.Remove(job) ? Results.Ok(new { success = true }) : Results.NotFound();
        });

        signed.MapDelete("/", () =>
        {
            lock (jobs) return Results.Ok(new { deletedCount = jobs.RemoveAll(j => j.Status == "PENDING") });
        });

        return app;

        Job? Find(string id) => jobs.FirstOrDefault(j => j.Id == id);
    }

    private record Credentials(string? PrinterAuth, string? PrinterPwd);

    private record Completion(bool Success, string? Error);

    private class Job
    {
        public string Id { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string Status { get; set; } = "PENDING";
        public string? Error { get; set; }
        [JsonIgnore]
        public byte[] Pdf { get; init; } = [];
    }
}
