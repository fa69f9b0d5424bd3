// Stand-in for the studio's local bridge: it answers the overlay's requests
// (GET /api/status, POST /api/ask, GET /api/jobs/{id}) so that the overlay can run, but it
// interprets nothing. Each answer describes the PNG and history that came with the request.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// A new token at each start; /api/ask accepts only the current one.
string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
var jobs = new ConcurrentDictionary<string, string>();

app.MapGet("/api/status", () => new { token });

app.MapPost("/api/ask", (HttpContext context, AskRequest request) =>
{
    string origin = "http://127.0.0.1:" + context.Connection.LocalPort;
    if (context.Request.Headers["X-Trazo-Token"] != token || context.Request.Headers.Origin != origin)
        return Results.Json(new { error = "Petición no autorizada para el puente local." }, statusCode: 403);
    if (ReadPng(request.Image) is not { } png)
        return Results.Json(new { error = "La imagen debe ser un PNG en Base64." }, statusCode: 400);
    uint width = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20));
    string id = Guid.NewGuid().ToString("N");
    jobs[id] = $"Puente de prueba: recibida una captura de {width}×{height} ({(png.Length + 1023) / 1024} KB) con {request.History?.Length ?? 0} entradas de historial. Aquí respondería el intérprete del estudio.";
    return Results.Json(new { id });
});

app.MapGet("/api/jobs/{id}", (string id) => jobs.TryGetValue(id, out string? text)
    ? Results.Json(new { status = "done", text })
    : Results.Json(new { error = "La consulta no existe." }, statusCode: 404));

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:8765");

// The PNG of a data URL, or null. A PNG starts with its 8-byte signature, then the IHDR chunk
// with width and height.
static byte[]? ReadPng(string? image)
{
    const string prefix = "data:image/png;base64,";
    if (image is null || !image.StartsWith(prefix, StringComparison.Ordinal)) return null;
    byte[] png;
    try { png = Convert.FromBase64String(image[prefix.Length..]); }
    catch (FormatException) { return null; }
    byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    return png.Length >= 24 && png.AsSpan(0, 8).SequenceEqual(signature) && png.AsSpan(12, 4).SequenceEqual("IHDR"u8) ? png : null;
}

record AskRequest(string? Image, object[]? History);
