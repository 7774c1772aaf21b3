// Stand-in for Brevo's transactional email API, for this machine only: POST /v3/smtp/email with the
// account's api-key writes the email's JSON body to OUTBOX/<messageId>.json and answers 201 with
// that messageId. Usage: BrevoApi PORT API_KEY OUTBOX
using System.Net;
using System.Text;
using System.Text.Json;

var (port, apiKey, outbox) = (args[0], args[1], args[2]);
Directory.CreateDirectory(outbox);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Brevo stand-in on http://127.0.0.1:{port}/v3, outbox {outbox}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (request, response) = (context.Request, context.Response);
    var body = await new StreamReader(request.InputStream).ReadToEndAsync();
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/v3/smtp/email")
        response.StatusCode = 404;
    else if (request.Headers["api-key"] != apiKey)
        response.StatusCode = 401;
    else if (Recipients(body) is not { Count: > 0 } to)
        response.StatusCode = 400;
    else
    {
        var messageId = Guid.NewGuid().ToString("N");
        await File.WriteAllTextAsync(Path.Combine(outbox, messageId + ".json"), body);
        var subject = JsonDocument.Parse(body).RootElement.TryGetProperty("subject", out var s) ? s.GetString() : "";
        Console.WriteLine($"{messageId} to {string.Join(", ", to)}: {subject}");
        response.StatusCode = 201;
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { messageId })));
    }
    response.Close();
}

// The addresses in the body's "to" list; none where the body is not such JSON.
static List<string?> Recipients(string body)
{
    try
    {
        return JsonDocument.Parse(body).RootElement.GetProperty("to").EnumerateArray()
            .Select(t => t.GetProperty("email").GetString()).ToList();
    }
    catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return new();
    }
}
