/*
 * Seeds rows with raw SQL on the database named by MES_CONNECTION, then calls the helper through
 * ExecutionProcedureService and checks only its return values, since the logger is a NullLogger.
 * The failure cases expect empty or false results rather than exceptions. Separate asset ids (501,
 * 502) keep the shift tests from seeing each other's rows.
 */
using MESF.Core.API.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using static ShiftReportEmailService.Helpers.ShiftReportEmailHelper;
using Xunit;

namespace ShiftReportEmailService.Tests;

// The helper's database jobs against the PostgreSQL database that run.sh makes from db/schema.sql.
public class DatabaseJobsTests
{
    private static readonly string Connection = Environment.GetEnvironmentVariable("MES_CONNECTION")!;
    private readonly ExecutionProcedureService db = new(Connection);
    private readonly NullLogger logger = NullLogger.Instance;

    /// <summary>
    /// Runs one statement on its own connection with positional $1, $2 parameters and returns the
    /// first column of the first row as an int, or 0 when no row comes back, as with an INSERT
    /// without RETURNING; null values go in as SQL NULL.
    /// </summary>
    private static int Sql(string sql, params object?[] values)
    {
        using var connection = new NpgsqlConnection(Connection);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.AddWithValue(value ?? DBNull.Value);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    private static int AddShift(int assetId, string shift, DateTime start, DateTime end) =>
        Sql("INSERT INTO MES.Shift (AssetId, Shift, Crew, StartTime, EndTime) VALUES ($1, $2, $3, $4, $5) RETURNING ShiftId",
            assetId, shift, "A", start, end);

    [Fact]
    public async Task ReadsSettings_NamesInAnyCaseTrimmed_NullAsEmpty_LastRepeatWins()
    {
        // Four rows give three names once trimmed and compared without case: the BrevoApiKey pair
        // collapses to one entry holding the later value, and the NULL SenderName comes back as an
        // empty string.
        foreach (var (name, value) in new[] { (" SenderEmail ", " mill@example.com "), ("SenderName", null), ("BrevoApiKey", "old"), ("brevoapikey", "new") })
            Sql("INSERT INTO UTL.Settings (SettingName, Value) VALUES ($1, $2)", name, value);

        var settings = await GetSettingsAsync(db, logger);

        Assert.Equal(3, settings.Count);
        Assert.Equal("mill@example.com", settings["senderemail"]);
        Assert.Equal("", settings["SenderName"]);
        Assert.Equal("new", settings["BrevoApiKey"]);
    }

    [Fact]
    public async Task ReadsRecipients_SplitOnSemicolons_NullBccEmpty_FailureGivesEmptyLists()
    {
        // Blank parts between semicolons are dropped and the rest trimmed, so this To list gives
        // two addresses.
        Sql("INSERT INTO M1.EmailRecipientsResources VALUES ($1, $2, $3)", "SHIFT_REPORT", "a@mill.com; ;b@mill.com;", "boss@mill.com");
        Sql("INSERT INTO M2.EmailRecipientsResources VALUES ($1, $2, $3)", "SHIFT_REPORT", "c@mill.com", null);

        var (to, bcc) = await GetRecipientsAsync(db, "M1", logger);
        Assert.Equal(["a@mill.com", "b@mill.com"], to);
        Assert.Equal(["boss@mill.com"], bcc);
        (to, bcc) = await GetRecipientsAsync(db, "M2", logger);
        Assert.Equal(["c@mill.com"], to);
        Assert.Empty(bcc);
        (to, bcc) = await GetRecipientsAsync(db, "M9", logger);
        // M9 is the failing lookup the test name refers to; both lists are expected to be empty
        // rather than an exception.
        Assert.Empty(to.Concat(bcc));
    }

    [Fact]
    public async Task LooksUpCurrentShiftAndEndedShiftById()
    {
        var now = DateTime.UtcNow;
        // Both shifts use the same instant, now minus one hour, so the ended shift's end equals
        // the running shift's start after the round trip through the database.
        var ended = AddShift(501, "D", now.AddHours(-13), now.AddHours(-1));
        AddShift(501, "N", now.AddHours(-1), now.AddHours(11));

        var current = await GetCurrentShiftAsync(db, 501, logger);
        Assert.Equal((ended, "N", "A"), (current!.PreviousShiftId, current.CurrentShift, current.CurrentCrew));

        var previous = await GetShiftDataByShiftIdAsync(db, ended, logger);
        // When looked up by id, the shift's own data fills the Current fields and PreviousShiftId
        // stays 0.
        Assert.Equal((0, "D"), (previous!.PreviousShiftId, previous.CurrentShift));
        Assert.Equal(current.CurrentStart, previous.CurrentEnd);
    }

    [Fact]
    public async Task NoCurrentShiftOrUnknownShiftIdGivesNull()
    {
        AddShift(502, "D", DateTime.UtcNow.AddHours(-13), DateTime.UtcNow.AddHours(-1));

        Assert.Null(await GetCurrentShiftAsync(db, 502, logger));
        Assert.Null(await GetShiftDataByShiftIdAsync(db, -1, logger));
    }

    [Fact]
    public async Task RecordsSend_OnlySuccessCountsAsSent()
    {
        // The failed record is written first and must not count as sent; the later success does,
        // and its recipients are stored joined by a semicolon and a space.
        await InsertEmailRecordAsync(db, "M1", 9001, false, ["a@mill.com"], logger);
        Assert.False(await IsEmailAlreadySentAsync(db, "M1", 9001, logger));

        await InsertEmailRecordAsync(db, "M1", 9001, true, ["a@mill.com", "b@mill.com"], logger);
        Assert.True(await IsEmailAlreadySentAsync(db, "M1", 9001, logger));
        Assert.Equal(1, Sql("SELECT count(*) FROM M1.ShiftReportEmail WHERE ShiftId = $1 AND Status = $2 AND Recipients = $3", 9001, "Success", "a@mill.com; b@mill.com"));
    }

    [Fact]
    public async Task UnreachableDatabaseGivesEmptySettingsAndNotSent()
    {
        // Port 1 leaves nothing to connect to, and Timeout=2 caps the wait at two seconds.
        var down = new ExecutionProcedureService("Host=127.0.0.1;Port=1;Username=postgres;Timeout=2");

        Assert.Empty(await GetSettingsAsync(down, logger));
        Assert.False(await IsEmailAlreadySentAsync(down, "M1", 1, logger));
    }
}
