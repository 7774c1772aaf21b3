// Replacement for Brevo's C# SDK (sib_api_v3_sdk), which no registry here serves: only what
// ShiftReportEmailHelper calls. SendTransacEmailAsync posts the email as JSON to
// {BasePath}/smtp/email, as the SDK does.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace sib_api_v3_sdk.Client
{
    public class Configuration
    {
        public static Configuration Default { get; } = new();
        public Dictionary<string, string> ApiKey { get; } = new();
        public string BasePath { get; set; } = "https://api.brevo.com/v3";
    }

    /// <summary>
    /// This stub's ApiException carries only a message, into which the status code and response
    /// body are written; the SDK's ApiException also holds them separately as ErrorCode and
    /// ErrorContent.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}

namespace sib_api_v3_sdk.Model
{
    public record SendSmtpEmailSender(string Name, string Email);
    public record SendSmtpEmailTo(string Email);
    public record SendSmtpEmailBcc(string Email);

    public class SendSmtpEmailAttachment
    {
        public string? Name { get; set; }
        public byte[]? Content { get; set; }
    }

    public class SendSmtpEmail(
        SendSmtpEmailSender? sender = null,
        List<SendSmtpEmailTo>? to = null,
        List<SendSmtpEmailBcc>? bcc = null,
        string? htmlContent = null,
        string? textContent = null,
        string? subject = null,
        List<SendSmtpEmailAttachment>? attachment = null)
    {
        public SendSmtpEmailSender? Sender { get; } = sender;
        public List<SendSmtpEmailTo>? To { get; } = to;
        public List<SendSmtpEmailBcc>? Bcc { get; } = bcc;
        public string? HtmlContent { get; } = htmlContent;
        public string? TextContent { get; } = textContent;
        public string? Subject { get; } = subject;
        public List<SendSmtpEmailAttachment>? Attachment { get; } = attachment;
    }

    public class CreateSmtpEmail
    {
        public string? MessageId { get; set; }
    }
}

namespace sib_api_v3_sdk.Api
{
    public class TransactionalEmailsApi
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public async Task<CreateSmtpEmail> SendTransacEmailAsync(SendSmtpEmail sendSmtpEmail)
        {
            var config = Configuration.Default;
            using var request = new HttpRequestMessage(HttpMethod.Post, config.BasePath + "/smtp/email")
            {
                Content = new StringContent(JsonSerializer.Serialize(sendSmtpEmail, Json), Encoding.UTF8, "application/json")
            };
            if (config.ApiKey.TryGetValue("api-key", out var key))
                request.Headers.Add("api-key", key);

            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new ApiException($"Error calling SendTransacEmail: {(int)response.StatusCode} {body}");
            return JsonSerializer.Deserialize<CreateSmtpEmail>(body, Json)!;
        }
    }
}
