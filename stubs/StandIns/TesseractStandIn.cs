// Stand-in for a Tesseract OCR HTTP server as 061 (TesseractOcrService, TesseractPlugin) calls it.
// Not the real server, but the OCR is real: the posted image is handed to Debian's tesseract CLI
// (package tesseract-ocr; .ci/run installs it) and its output is answered. Under /tesseract:
// - POST /tesseract, multipart file + options {"languages":[…],"configParams":{…}}
//   → {data:{exit:{code,signal},stdout,stderr}} (tesseract's exit code, text and messages)
// - GET / (health)
// Settings: Plugins:Tesseract:Endpoint=http://127.0.0.1:{port}/tesseract, Plugins:Tesseract:DefaultLanguages=eng.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace ValraVan.StandIns;

public static class TesseractStandIn
{
    public static void MapTesseract(this WebApplication app)
    {
        var ocr = app.MapGroup("/tesseract");
        ocr.MapGet("/", () => Results.Ok());

        ocr.MapPost("/tesseract", async (HttpRequest request, CancellationToken ct) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data expected" });
            var form = await request.ReadFormAsync(ct);
            if (form.Files["file"] is not { Length: > 0 } file) return Results.BadRequest(new { error = "no 'file' in the request" });
            var options = JsonNode.Parse(form["options"].ToString() is { Length: > 0 } o ? o : "{}") as JsonObject ?? [];
            var languages = (options["languages"] as JsonArray)?.Select(l => (string?)l).OfType<string>().ToList() is { Count: > 0 } list ? list : ["eng"];

            var image = Path.GetTempFileName();
            try
            {
                await using (var target = File.Create(image))
                    await file.CopyToAsync(target, ct);
                var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[] { image, "stdout", "-l", string.Join('+', languages) }) start.ArgumentList.Add(arg);
                foreach (var (key, value) in options["configParams"] as JsonObject ?? [])
                {
                    start.ArgumentList.Add("-c");
                    start.ArgumentList.Add($"{key}={value}");
                }
                using var process = Process.Start(start)!;
                var stdout = process.StandardOutput.ReadToEndAsync(ct);
                var stderr = process.StandardError.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                return Results.Json(new
                {
                    data = new { exit = new { code = process.ExitCode, signal = (string?)null }, stdout = await stdout, stderr = await stderr },
                });
            }
            finally
            {
                File.Delete(image);
            }
        });
    }
}
