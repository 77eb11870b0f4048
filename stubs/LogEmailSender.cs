// Stand-in for a mail server, which this machine does not have: each message (to, subject, body)
// is written to the application's log instead of being sent.
using Microsoft.Extensions.Logging;
using OrderFlow.Application;

namespace OrderFlow.Api;

public sealed class LogEmailSender : IEmailSender
{
    private readonly ILogger<LogEmailSender> _logger;

    public LogEmailSender(ILogger<LogEmailSender> logger)
    {
        _logger = logger;
    }

    public Task SendAsync(string to, string subject, string body, CancellationToken ct = default)
    {
        _logger.LogInformation("Mail to {To}: {Subject}\n{Body}", to, subject, body);
        return Task.CompletedTask;
    }
}
