// Stand-in for a Whisper speech-to-text server as 063 (WhisperTranscriberService, WhisperPlugin)
// calls it. Not a model: no speech model can be had here, so it answers from what it is sent — the
// audio's duration (read from a WAV header; other formats report their size) and the language hint.
// Under /whisper:
// - POST /inference, multipart file + response_format (whisper.cpp server, ServerMode WhisperCpp)
//   → {text,language,duration,segments:[{id,start,end,text}]}
// - POST /asr?output=json, multipart audio_file (ServerMode WhisperAsr) → the same
// - HEAD|GET / (health)
// Settings: Plugins:Whisper:Endpoint=http://127.0.0.1:{port}/whisper, Plugins:Whisper:ServerMode=WhisperCpp.
using System.Buffers.Binary;

namespace ValraVan.StandIns;

public static class WhisperStandIn
{
    public static void MapWhisper(this WebApplication app)
    {
        var whisper = app.MapGroup("/whisper");
        whisper.MapMethods("/", ["GET", "HEAD"], () => Results.Ok());

        async Task<IResult> Transcribe(HttpRequest request, string field)
        {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data expected" });
            var form = await request.ReadFormAsync();
            if (form.Files[field] is not { Length: > 0 } file) return Results.BadRequest(new { error = $"no '{field}' file in the request" });
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var audio = buffer.ToArray();
            var seconds = WavSeconds(audio);
            var text = seconds is { } s
                ? $"{s:0.#} seconds of audio ({file.FileName}, {audio.Length} bytes)."
                : $"{audio.Length} bytes of {file.ContentType} audio ({file.FileName}).";
            var language = form["language"].ToString() is { Length: > 0 } hint ? hint : "en";
            return Results.Json(new
            {
                text,
                language,
                duration = seconds,
                segments = new[] { new { id = 0, start = 0.0, end = seconds ?? 0, text } },
            });
        }
        whisper.MapPost("/inference", (HttpRequest request) => Transcribe(request, "file"));
        whisper.MapPost("/asr", (HttpRequest request) => Transcribe(request, "audio_file"));
    }

    /// <summary>The length in seconds of a RIFF/WAVE file, or null for anything else.</summary>
    public static double? WavSeconds(byte[] wav)
    {
        if (wav.Length < 44 || wav[0] != 'R' || wav[1] != 'I' || wav[8] != 'W' || wav[9] != 'A') return null;
        var byteRate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28));
        for (var at = 12; at + 8 <= wav.Length; at += 8 + BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4)))
            if (wav.AsSpan(at, 4).SequenceEqual("data"u8) && byteRate > 0)
                return (double)BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4)) / byteRate;
        return null;
    }
}
