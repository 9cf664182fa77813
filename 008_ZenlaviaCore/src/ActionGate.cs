/*
 * Wraps one action in the checks and the audit trail that must surround it. RunAsync works out the
 * effective danger level and refuses Disruptive requests that touch a production-locked customer.
 * It then asks the confirmation service when policy requires it, runs the delegate, and appends
 * audit entries before and after the run. Every exit returns a GateOutcome rather than throwing.
 * All entries for one request come from the same local function, so they share technician,
 * customer, hosts and parameters.
 */
namespace Zenlavia.Core;

public sealed class ActionGate : IActionGate
{
    private readonly IAuditLog auditLog;
    private readonly IConfirmationService confirmation;
    private readonly ICustomerPolicy customerPolicy;
    private readonly ICurrentTechnician technician;

    public ActionGate(IAuditLog audit, IConfirmationService confirm, ICustomerPolicy policy, ICurrentTechnician tech)
        => (auditLog, confirmation, customerPolicy, technician) = (audit, confirm, policy, tech);

    public async Task<GateOutcome<T>> RunAsync<T>(ActionRequest request, Func<CancellationToken, Task<T>> action, CancellationToken ct = default)
    {
        var effective = DangerPolicy.Effective(request);
        var hosts = string.Join(", ", request.Targets.Select(t => t.Name));
        // Only the first target that has a customer id is recorded. When targets span several
        // customers the others go unnamed in the audit entry, and when no target has one the value
        // stays null.
        var customer = request.Targets.Select(t => t.CustomerId).FirstOrDefault(c => c is not null);
        var parameters = Redactor.FormatParameters(request.Parameters);

        // Closes over the values computed above, so only the result text differs between entries.
        // The result is redacted here, which means every entry passes through the same redaction.
        AuditEntry Make(string result) => new()
        {
            Technician = technician.Name,
            CustomerId = customer,
            Hosts = hosts,
            Action = request.ActionId,
            Danger = effective,
            Parameters = parameters,
            Result = Redactor.Redact(result),
        };

        // Refuse production-locked customers outright.
        if (effective == DangerLevel.Disruptive)
        {
            // Targets without a customer id fail the pattern and are skipped, so they never
            // trigger the lock.
            var locked = request.Targets.Where(t => t.CustomerId is long c && customerPolicy.IsProductionLocked(c)).ToList();
            if (locked.Count > 0)
            {
                var why = "Blocked: production lock on " + string.Join(", ", locked.Select(l => l.Name));
                // Refusals are logged before the audited flag exists, so they are recorded even
                // for Quiet requests; the same holds for declines and phrase mismatches below.
                auditLog.Append(Make(why));
                return new GateOutcome<T>(GateStatus.Refused, default, why);
            }
        }

        // Confirmation.
        if (DangerPolicy.NeedsConfirmation(request, effective))
        {
            var phrase = DangerPolicy.RequiredPhrase(request, effective);
            var detail = string.IsNullOrEmpty(parameters) ? request.Title : request.Title + "\n" + parameters;
            var response = await confirmation.ConfirmAsync(
                new ConfirmationRequest(request.Title, effective, request.Targets.Select(t => t.Name).ToList(), detail, phrase), ct
            ).ConfigureAwait(false);

            if (!response.Accepted)
            {
                auditLog.Append(Make("Declined by user"));
                return new GateOutcome<T>(GateStatus.Declined, default, "Cancelled.");
            }

            // The typed text is trimmed and compared ignoring case, so " Restart " matches a
            // required phrase of "RESTART".
            if (phrase is not null && !string.Equals(response.TypedPhrase.Trim(), phrase, StringComparison.OrdinalIgnoreCase))
            {
                auditLog.Append(Make("Refused: confirmation phrase did not match"));
                return new GateOutcome<T>(GateStatus.Refused, default, $"Type \"{phrase}\" to confirm.");
            }
        }

        // Quiet read-only requests are not audited — they would drown the log.
        var audited = !request.Quiet || effective != DangerLevel.Read;

        if (audited)
        {
            auditLog.Append(Make("Requested"));
        }

        try
        {
            // A cancellation is reported as Cancelled rather than Failed because its catch comes
            // first. Any other exception becomes a Failed outcome whose message is redacted before
            // it is returned.
            var value = await action(ct).ConfigureAwait(false);
            if (audited)
            {
                auditLog.Append(Make(value is IAuditSummary s ? s.AuditSummary : "OK"));
            }
            return new GateOutcome<T>(GateStatus.Executed, value, "OK");
        }
        catch (OperationCanceledException)
        {
            if (audited)
            {
                auditLog.Append(Make("Cancelled"));
            }

            return new GateOutcome<T>(GateStatus.Cancelled, default, "Cancelled.");
        }
        catch (Exception ex)
        {
            var message = Redactor.Redact(ex.Message);
            if (audited)
            {
                auditLog.Append(Make("Failed: " + message));
            }

            return new GateOutcome<T>(GateStatus.Failed, default, message);
        }
    }
}
