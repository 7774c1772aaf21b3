using System.Text.Json;
using MESF.Mill.Models;
using Microsoft.Extensions.Logging.Abstractions;
using sib_api_v3_sdk.Client;
using Xunit;
using static ShiftReportEmailService.Helpers.ShiftReportEmailHelper;

namespace ShiftReportEmailService.Tests;

// Sends through the SDK replacement to the Brevo stand-in that run.sh starts, and reads its outbox.
public class SendEmailTests
{
    private static readonly string ApiKey = Environment.GetEnvironmentVariable("BREVO_API_KEY")!;
    private readonly EmailContact sender = new() { Name = "Mill", Email = "mill@example.com" };

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every test and sets the shared
    /// static configuration that the SDK replacement sends with.
    /// </summary>
    public SendEmailTests() => Configuration.Default.BasePath = Environment.GetEnvironmentVariable("BREVO_BASE_PATH")!;

    /// <summary>
    /// Appending Z parses the times as UTC. The crew is six random hex characters, which makes each
    /// subject, and so each outbox match, unique across runs.
    /// </summary>
    private static ShiftInfo Shift(string code, string start, string end) => new()
    {
        CurrentShift = code, CurrentCrew = Guid.NewGuid().ToString("N")[..6],
        CurrentStart = DateTime.Parse(start + "Z").ToUniversalTime(), CurrentEnd = DateTime.Parse(end + "Z").ToUniversalTime()
    };

    /// <summary>
    /// Single fails the test when no email in the outbox, or more than one, has this subject.
    /// </summary>
    private static JsonElement Sent(string subject) => Directory.GetFiles(Environment.GetEnvironmentVariable("BREVO_OUTBOX")!)
        .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
        .Single(e => e.GetProperty("subject").GetString() == subject);

    [Fact]
    public async Task SendsReportWithPdfToTheOutbox()
    {
        var shift = Shift("N", "2026-01-15T00:00", "2026-01-15T12:00");
        byte[] pdf = [37, 80, 68, 70];

        Assert.True(await SendEmailWithAttachmentAsync(pdf, shift, "M1", NullLogger.Instance, ApiKey, sender, ["a@mill.com"], ["boss@mill.com"]));

        // M1 gives Mill #1 and N gives Night, and the date is the start day in month/day/year
        // order.
        var email = Sent($"Mill #1 Shift report - 01/15/2026 - Night - Crew {shift.CurrentCrew}");
        Assert.Equal("a@mill.com", email.GetProperty("to")[0].GetProperty("email").GetString());
        Assert.Equal("boss@mill.com", email.GetProperty("bcc")[0].GetProperty("email").GetString());
        Assert.Equal("mill@example.com", email.GetProperty("sender").GetProperty("email").GetString());
        Assert.Equal($"Mill Shift Report - 2026-01-15 N-{shift.CurrentCrew} generated automatically.", email.GetProperty("textContent").GetString());
        Assert.Contains("Thursday, January 15 - Night", email.GetProperty("htmlContent").GetString());
        var attachment = email.GetProperty("attachment")[0];
        Assert.Equal($"Mill #1 Shift Report - 2026-01-15 N-{shift.CurrentCrew}.pdf", attachment.GetProperty("name").GetString());
        // The byte array travels as a base64 string in the JSON body.
        Assert.Equal(pdf, attachment.GetProperty("content").GetBytesFromBase64());
    }

    [Fact]
    public async Task DayShiftOnOtherMill_DatedByEasternStartDay_EmptyPdfAndBccLeftOut()
    {
        // 14:00 to 22:00 Eastern on January 14 crosses midnight only in UTC.
        var shift = Shift("D", "2026-01-14T19:00", "2026-01-15T03:00");

        Assert.True(await SendEmailWithAttachmentAsync([], shift, "M2", NullLogger.Instance, ApiKey, sender, ["a@mill.com"], []));

        var email = Sent($"Mill #2 Shift report - 01/14/2026 - Day - Crew {shift.CurrentCrew}");
        // Both properties are absent rather than empty lists, because the replacement's serializer
        // leaves out only null members, so the empty PDF and BCC list must reach it as nulls.
        Assert.False(email.TryGetProperty("attachment", out _));
        Assert.False(email.TryGetProperty("bcc", out _));
    }

    [Fact]
    public async Task WrongApiKeyFailsTheSend()
    {
        var shift = Shift("N", "2026-01-15T00:00", "2026-01-15T12:00");

        Assert.False(await SendEmailWithAttachmentAsync([1], shift, "M1", NullLogger.Instance, "wrong-key", sender, ["a@mill.com"], []));
    }
}
