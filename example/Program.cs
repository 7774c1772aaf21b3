// Sends the report of an asset's last ended shift once, as the service does; reads MES_CONNECTION
// and BREVO_BASE_PATH.
using MESF.Core.API.Services;
using MESF.Mill.Models;
using Microsoft.Extensions.Logging;
using sib_api_v3_sdk.Client;
using static ShiftReportEmailService.Helpers.ShiftReportEmailHelper;

// Too few arguments is the only case that exits with 2; every other outcome below, including a
// failed send, ends with 0.
if (args.Length < 3)
{
    Console.WriteLine("usage: ASSET_ID SCHEMA MILL_KEY [PDF_PATH]");
    return 2;
}
var (assetId, schema, millKey) = (int.Parse(args[0]), args[1], args[2]);
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var logger = loggerFactory.CreateLogger("ShiftReportEmail");
var db = new ExecutionProcedureService(Environment.GetEnvironmentVariable("MES_CONNECTION")!);
// The send reads its endpoint from this shared static configuration, so it has to be set before
// SendEmailWithAttachmentAsync runs.
Configuration.Default.BasePath = Environment.GetEnvironmentVariable("BREVO_BASE_PATH")!;

var settings = await GetSettingsAsync(db, logger);
Console.WriteLine($"Settings read: {string.Join(", ", settings.Keys)}");
var current = await GetCurrentShiftAsync(db, assetId, logger);
if (current == null)
{
    Console.WriteLine($"Asset {assetId} has no current shift; nothing sent.");
    return 0;
}
// The report covers the shift before the running one, the last one to end, not the current shift
// itself.
var shiftId = current.PreviousShiftId;
Console.WriteLine($"Current shift {current.CurrentShift}-{current.CurrentCrew}; previous shift {shiftId}");
// This is checked before any shift data is read or any email sent, so a second run for the same
// schema and shift sends nothing.
if (await IsEmailAlreadySentAsync(db, schema, shiftId, logger))
{
    Console.WriteLine($"The report of shift {shiftId} was already sent.");
    return 0;
}
var shift = await GetShiftDataByShiftIdAsync(db, shiftId, logger);
if (shift == null)
{
    Console.WriteLine($"No data for shift {shiftId}; nothing sent.");
    return 0;
}
var (to, bcc) = await GetRecipientsAsync(db, schema, logger);
Console.WriteLine($"Recipients: {string.Join(", ", to)}; BCC: {string.Join(", ", bcc)}");
// Missing settings give an empty sender here and an empty API key below.
var sender = new EmailContact { Email = settings.GetValueOrDefault("SenderEmail", ""), Name = settings.GetValueOrDefault("SenderName", "") };
var pdf = args.Length > 3 ? File.ReadAllBytes(args[3]) : [];
var sent = await SendEmailWithAttachmentAsync(pdf, shift, millKey, logger, settings.GetValueOrDefault("BrevoApiKey", ""), sender, to, bcc);
Console.WriteLine(sent ? "Report sent." : "Report not sent.");
// The send is recorded whether or not it worked; the tests show only a successful record counts as
// sent, so a failed shift is tried again on the next run.
await InsertEmailRecordAsync(db, schema, shiftId, sent, to, logger);
Console.WriteLine($"Recorded shift {shiftId} as {(sent ? "Success" : "Error")}.");
return 0;
