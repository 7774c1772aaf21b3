/*
 * Reads mill settings, report recipients and shift details through stored procedures run by
 * ExecutionProcedureService, and sends a shift report PDF by transactional email. Every public
 * method catches its own exceptions, logs them and returns an empty, null or false result, so
 * callers must check results instead of catching. IsEmailAlreadySentAsync reads back the Status
 * that InsertEmailRecordAsync writes, so recording each send attempt with its outcome is what lets
 * a later run skip a shift that already succeeded. The procedure names that take a schema prefix
 * are built from the caller's schema string.
 */
using MESF.Core.API.Models;
using MESF.Core.API.Services;
using MESF.Mill.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using sib_api_v3_sdk.Api;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace ShiftReportEmailService.Helpers
{
    /// <summary>
    /// Holds no fields; the only shared state any method touches is the email SDK's static default
    /// configuration.
    /// </summary>
    public static class ShiftReportEmailHelper
    {
        /// <summary>
        /// Builds a case-insensitive name-to-value map from the first result table of the settings
        /// procedure; on any failure the map returned holds whatever rows were read before the
        /// error.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetSettingsAsync(
            ExecutionProcedureService executionService,
            ILogger logger)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var request = new ExecuteRequest
                {
                    Method = "UTL.GetSettings",
                    Parameters = new List<Parameter>()
                };

                // Task.Run moves the synchronous procedure call onto the thread pool so the
                // caller's thread is not blocked while awaiting it.
                var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

                if (response.Tables.Count > 0)
                    foreach (var row in response.Tables[0].Rows)
                    {
                        if (row == null) continue;
                        // Rows without a SettingName, or with a null one, are skipped rather than
                        // stored under an empty key.
                        if (row.TryGetValue("SettingName", out var name) && name != null)
                        {
                            row.TryGetValue("Value", out var val);
                            // Names are trimmed and compared ignoring case, so " Foo" and "foo"
                            // land on the same key and the later row wins; a missing or null Value
                            // is stored as an empty string.
                            settings[name.ToString().Trim()] = val?.ToString()?.Trim() ?? "";
                        }
                    }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error fetching settings");
            }

            return settings;
        }

        /// <summary>
        /// Returns the To and BCC lists for the SHIFT_REPORT resource, taken only from the first
        /// row; no row, a null row or an error gives two empty lists.
        /// </summary>
        public static async Task<(List<string> recipients, List<string> bccRecipients)> GetRecipientsAsync(
            ExecutionProcedureService executionService,
            string schema,
            ILogger logger)
        {
            try
            {
                var request = new ExecuteRequest
                {
                    Method = $"{schema}.GetEmailRecipientsResources",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "Resource", Value = "SHIFT_REPORT" }
                    }
                };

                var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

                if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
                {
                    var row = response.Tables[0].Rows[0];
                    if (row != null)
                    {
                        row.TryGetValue("EmailRecipients", out var rawTo);
                        row.TryGetValue("EmailRecipientsBCC", out var rawBcc);
                        return (SplitRecipients(rawTo), SplitRecipients(rawBcc));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error fetching recipients for {Schema}", schema);
            }

            return (new List<string>(), new List<string>());
        }

        private static List<string> SplitRecipients(object? raw) =>
            raw == null || raw == DBNull.Value ? new List<string>() :
            raw.ToString()!.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>
        /// Looks up the shift for an asset and fills PreviousShiftId, CurrentStart, CurrentShift
        /// and CurrentCrew; CurrentEnd is not set here, unlike GetShiftDataByShiftIdAsync.
        /// </summary>
        public static async Task<ShiftInfo?> GetCurrentShiftAsync(
            ExecutionProcedureService executionService,
            int assetId,
            ILogger logger)
        {
            try
            {
                var request = new ExecuteRequest
                {
                    Method = "MES.GetShiftByParameters",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "AssetId", Value = assetId }
                    }
                };

                var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

                if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
                {
                    var row = response.Tables[0].Rows[0];
                    // Only the first row is used; a DBNull or unconvertible column makes Convert
                    // throw, which the catch turns into a null result.
                    return new ShiftInfo
                    {
                        PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                        CurrentStart    = Convert.ToDateTime(row["CurrentStart"]),
                        CurrentShift    = row["CurrentShift"].ToString() ?? "",
                        CurrentCrew     = row["CurrentCrew"].ToString() ?? ""
                    };
                }

                logger.LogWarning("No current shift found for asset {AssetId}", assetId);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error fetching current shift for asset {AssetId}", assetId);
                return null;
            }
        }

        /// <summary>
        /// Same procedure as GetCurrentShiftAsync but keyed by ShiftId, and it also reads
        /// CurrentEnd, which SendEmailWithAttachmentAsync needs to date the report.
        /// </summary>
        public static async Task<ShiftInfo?> GetShiftDataByShiftIdAsync(
            ExecutionProcedureService executionService,
            int shiftId,
            ILogger logger)
        {
            try
            {
                var request = new ExecuteRequest
                {
                    Method = "MES.GetShiftByParameters",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "ShiftId", Value = shiftId }
                    }
                };

                var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

                if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
                {
                    var row = response.Tables[0].Rows[0];
                    return new ShiftInfo
                    {
                        PreviousShiftId = Convert.ToInt32(row["PreviousShiftId"]),
                        CurrentStart    = Convert.ToDateTime(row["CurrentStart"]),
                        CurrentEnd      = Convert.ToDateTime(row["CurrentEnd"]),
                        CurrentShift    = row["CurrentShift"].ToString() ?? "",
                        CurrentCrew     = row["CurrentCrew"].ToString() ?? ""
                    };
                }

                logger.LogWarning("No shift data found for ShiftId {ShiftId}", shiftId);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error fetching shift data for ShiftId {ShiftId}", shiftId);
                return null;
            }
        }

        /// <summary>
        /// Reports whether any recorded attempt for the shift has Status "Success", ignoring case;
        /// rows recorded as "Error" do not count, so a failed send can be retried, and a lookup
        /// failure also returns false.
        /// </summary>
        public static async Task<bool> IsEmailAlreadySentAsync(
            ExecutionProcedureService executionService,
            string schema,
            int shiftId,
            ILogger logger)
        {
            try
            {
                var request = new ExecuteRequest
                {
                    Method = $"{schema}.GetShiftReportEmail",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "ShiftId", Value = shiftId }
                    }
                };

                var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

                if (response.Tables.Count > 0)
                {
                    foreach (var row in response.Tables[0].Rows)
                    {
                        if (row == null) continue;
                        if (row.TryGetValue("Status", out var status) && status?.ToString()?.Equals("Success", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error checking email status for shift {ShiftId}", shiftId);
                return false;
            }
        }

        /// <summary>
        /// Records one send attempt; a failure to insert is only logged, so the caller cannot tell
        /// whether the record was written.
        /// </summary>
        public static async Task InsertEmailRecordAsync(
            ExecutionProcedureService executionService,
            string schema,
            int shiftId,
            bool emailSent,
            List<string> recipients,
            ILogger logger)
        {
            try
            {
                var request = new ExecuteRequest
                {
                    Method = $"{schema}.InsertShiftReportEmail",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "ShiftId",    Value = shiftId },
                        new Parameter { Name = "SentAt",     Value = DateTime.UtcNow },
                        new Parameter { Name = "Recipients", Value = string.Join("; ", recipients) },
                        new Parameter { Name = "Status",     Value = emailSent ? "Success" : "Error" }
                    }
                };

                await Task.Run(() => executionService.ExecuteWithoutUser(request));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error inserting email record for shift {ShiftId}", shiftId);
            }
        }

        /// <summary>
        /// Returns true only when the send call completes without throwing; any error, including an
        /// unknown time zone, is logged and returns false.
        /// </summary>
        public static async Task<bool> SendEmailWithAttachmentAsync(
            byte[] pdfBytes,
            ShiftInfo shiftInfo,
            string millKey,
            ILogger logger,
            string brevoApiKey,
            EmailContact sender,
            List<string> recipients,
            List<string> bccRecipients)
        {
            try
            {
                // The key is set on the SDK's process-wide default configuration, so it applies to
                // every API instance created afterwards; indexing replaces an existing key where
                // Add would throw.
                if (Configuration.Default.ApiKey.ContainsKey("api-key"))
                    Configuration.Default.ApiKey["api-key"] = brevoApiKey;
                else
                    Configuration.Default.ApiKey.Add("api-key", brevoApiKey);

                var api = new TransactionalEmailsApi();

                // The lookup throws if the host has no zone with this id, which lands in the
                // catch; the zone's daylight-saving rules are applied by the conversion.
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                // Shift times are converted as UTC; a value of Local kind would make the
                // conversion throw.
                var startEdt = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentStart, tz);
                var endEdt = TimeZoneInfo.ConvertTimeFromUtc(shiftInfo.CurrentEnd, tz);
                // A shift that starts and ends on the same local day is dated by its start;
                // otherwise by its end, so a night shift from 19:00 to 07:00 the next morning
                // carries the second day's date.
                var millDate = (startEdt.Date == endEdt.Date) ? startEdt : endEdt;

                // Any shift code other than "N" is labelled Day, and any mill key other than "M1"
                // is shown as Mill #2.
                var shiftLabel = shiftInfo.CurrentShift == "N" ? "Night" : "Day";
                var millDisplay = millKey == "M1" ? "Mill #1" : "Mill #2";
                var subject = $"{millDisplay} Shift report - {millDate:MM/dd/yyyy} - {shiftLabel} - Crew {shiftInfo.CurrentCrew}";

                var htmlContent = $"<html><body><p>Mill Shift Report - {millDate:dddd, MMMM d} - {shiftLabel} - Crew {shiftInfo.CurrentCrew} generated automatically.</p></body></html>";
                var textContent = $"Mill Shift Report - {millDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew} generated automatically.";

                var emailSender = new SendSmtpEmailSender(sender.Name, sender.Email);
                var to = recipients.Select(email => new SendSmtpEmailTo(email)).ToList();
                var bcc = bccRecipients.Select(email => new SendSmtpEmailBcc(email)).ToList();

                var attachments = new List<SendSmtpEmailAttachment>();
                // A null or empty PDF produces no attachment, but the email is still sent.
                if (pdfBytes != null && pdfBytes.Length > 0)
                {
                    attachments.Add(new SendSmtpEmailAttachment
                    {
                        Name = $"{millDisplay} Shift Report - {millDate:yyyy-MM-dd} {shiftInfo.CurrentShift}-{shiftInfo.CurrentCrew}.pdf",
                        Content = pdfBytes
                    });
                }

                // Empty BCC and attachment lists are passed as null so those fields are left unset
                // on the request.
                var sendSmtpEmail = new SendSmtpEmail(
                    sender: emailSender,
                    to: to,
                    bcc: bcc.Count > 0 ? bcc : null,
                    htmlContent: htmlContent,
                    textContent: textContent,
                    subject: subject,
                    attachment: attachments.Count > 0 ? attachments : null
                );

                var result = await api.SendTransacEmailAsync(sendSmtpEmail);
                logger.LogInformation("Email sent to {Recipients}. Message ID: {MessageId}",
                    string.Join(", ", recipients), result.MessageId);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error sending email with PDF attachment for shift {ShiftId}",
                    shiftInfo.PreviousShiftId);
                return false;
            }
        }
    }
}
