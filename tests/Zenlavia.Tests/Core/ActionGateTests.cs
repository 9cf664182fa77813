/*
 * Tests drive ActionGate through small in-memory fakes: an audit log that keeps appended rows, a
 * prompt that gives one fixed answer and records what it was asked, a policy that locks only
 * customer 7, and a fixed technician. Each test builds its own gate and fakes with Make, runs a
 * request with a callback, and checks the outcome status, whether the callback ran, what the
 * prompt was asked and which audit rows were written. The last test calls DangerPolicy directly to
 * pin down when danger is promoted, when confirmation is needed and which phrase is required.
 */
using Zenlavia.Core;

namespace Zenlavia.Tests.Core;

public sealed class ActionGateTests
{
    /// <summary>
    /// Keeps every appended entry in order so tests can read the exact sequence of Result strings;
    /// Recent ignores its filters and returns all rows, and Verify is never reached by these tests.
    /// </summary>
    private sealed class Audit : IAuditLog
    {
        public List<AuditEntry> Rows { get; } = [];
        public AuditEntry Append(AuditEntry entry) { Rows.Add(entry); return entry; }
        public AuditVerification Verify() => throw new NotSupportedException();
        public IReadOnlyList<AuditEntry> Recent(int count = 500, long? customerId = null) => Rows;
    }

    /// <summary>
    /// Answers every confirmation with the response fixed at construction and records each request,
    /// so an empty Asked list proves the gate never prompted.
    /// </summary>
    private sealed class Prompt(ConfirmationResponse answer) : IConfirmationService
    {
        public List<ConfirmationRequest> Asked { get; } = [];
        public Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default)
        {
            Asked.Add(request);
            return Task.FromResult(answer);
        }
    }

    private sealed class Policy : ICustomerPolicy
    {
        /// <summary>
        /// Only customer 7 is production-locked; Request defaults to customer 1, which is not.
        /// </summary>
        public bool IsProductionLocked(long customerId) => customerId == 7;
    }

    private sealed class Tech : ICurrentTechnician
    {
        public long? Id => 1;
        public string Name => "alex";
    }

    /// <summary>
    /// Returns the fakes alongside the gate so each test inspects only the rows and prompts of its
    /// own gate.
    /// </summary>
    private static (ActionGate Gate, Audit Audit, Prompt Prompt) Make(ConfirmationResponse answer)
    {
        var audit = new Audit();
        var prompt = new Prompt(answer);
        return (new ActionGate(audit, prompt, new Policy(), new Tech()), audit, prompt);
    }

    /// <summary>
    /// Builds a request with one target, host-a with id 1; an empty verb and quiet false are the
    /// defaults.
    /// </summary>
    private static ActionRequest Request(DangerLevel danger, long? customer = 1, string verb = "", bool quiet = false) =>
        new("act", "Do it", danger, [new ActionTarget(1, "host-a", customer)], Verb: verb, Quiet: quiet);

    [Fact]
    public async Task Disruptive_action_on_a_locked_customer_is_refused_without_asking()
    {
        // The prompt would confirm, so a refusal here can only come from the lock, and the empty
        // Asked list shows the lock is checked before anyone is prompted.
        var (gate, audit, prompt) = Make(new ConfirmationResponse(true, "confirm"));
        var ran = false;
        var outcome = await gate.RunAsync(Request(DangerLevel.Disruptive, customer: 7), _ => { ran = true; return Task.FromResult(1); });
        Assert.Equal(GateStatus.Refused, outcome.Status);
        Assert.False(ran);
        Assert.Empty(prompt.Asked);
        Assert.StartsWith("Blocked: production lock", Assert.Single(audit.Rows).Result);
    }

    [Fact]
    public async Task Declined_and_wrong_phrase_never_reach_the_action()
    {
        var (declineGate, declineAudit, _) = Make(ConfirmationResponse.Declined);
        // A Change request answered with Declined ends as Declined and leaves exactly one audit
        // row.
        var declined = await declineGate.RunAsync(Request(DangerLevel.Change), _ => Task.FromResult(1));
        Assert.Equal(GateStatus.Declined, declined.Status);
        Assert.Equal("Declined by user", Assert.Single(declineAudit.Rows).Result);

        var (gate, audit, prompt) = Make(new ConfirmationResponse(true, "confirm"));
        var ran = false;
        // The required phrase comes from the verb trimmed and lowercased (" Restart " becomes
        // "restart"), so the typed "confirm" fails to match and the run is refused without calling
        // the action.
        var outcome = await gate.RunAsync(Request(DangerLevel.Disruptive, verb: " Restart "), _ => { ran = true; return Task.FromResult(1); });
        Assert.Equal(GateStatus.Refused, outcome.Status);
        Assert.False(ran);
        Assert.Equal("restart", prompt.Asked[0].RequiredPhrase);
        Assert.Contains("did not match", Assert.Single(audit.Rows).Result);
    }

    [Fact]
    public async Task Executed_action_is_audited_with_its_typed_phrase_and_redacted_parameters()
    {
        // The typed "RESTART " is accepted for the verb "restart", so the comparison ignores case
        // and surrounding spaces.
        var (gate, audit, _) = Make(new ConfirmationResponse(true, "RESTART "));
        var request = Request(DangerLevel.Disruptive, verb: "restart") with
        {
            Parameters = new Dictionary<string, object?> { ["password"] = "hunter22", ["mode"] = "now" },
        };
        var outcome = await gate.RunAsync(request, _ => Task.FromResult(42));
        Assert.Equal(GateStatus.Executed, outcome.Status);
        Assert.Equal(42, outcome.Value);
        // An executed action writes two rows: "Requested" before the callback and "OK" after it.
        Assert.Equal(["Requested", "OK"], audit.Rows.Select(r => r.Result));
        // Parameters appear as name=value joined by "; ", with the value of the parameter named
        // password masked as ***; both rows carry the same text.
        Assert.All(audit.Rows, r => Assert.Equal("password=***; mode=now", r.Parameters));
        Assert.All(audit.Rows, r => Assert.Equal(DangerLevel.Disruptive, r.Danger));
    }

    [Fact]
    public async Task Quiet_read_is_not_audited_but_a_loud_one_is()
    {
        var (gate, audit, prompt) = Make(ConfirmationResponse.Declined);
        // A quiet Read runs without any prompt or audit row; the prompt answers Declined, so the
        // run succeeding also shows it was never consulted. The loud Read after it writes two
        // rows.
        Assert.True((await gate.RunAsync(Request(DangerLevel.Read, quiet: true), _ => Task.FromResult(1))).Executed);
        Assert.Empty(audit.Rows);
        Assert.Empty(prompt.Asked);
        await gate.RunAsync(Request(DangerLevel.Read), _ => Task.FromResult(1));
        Assert.Equal(2, audit.Rows.Count);
    }

    [Fact]
    public async Task Failure_and_cancellation_are_reported_and_audited()
    {
        var (gate, audit, _) = Make(new ConfirmationResponse(true));
        // The secret is registered with the process-wide Redactor only around the failing run, so
        // the outcome message and the audit row show "bad ***".
        Redactor.Register("s3cr3t-value");
        var failed = await gate.RunAsync<int>(Request(DangerLevel.Change), _ => throw new InvalidOperationException("bad s3cr3t-value"));
        Redactor.Unregister("s3cr3t-value");
        Assert.Equal(GateStatus.Failed, failed.Status);
        Assert.Equal("bad ***", failed.Message);

        // An OperationCanceledException maps to Cancelled rather than Failed, and its audit row
        // reads just "Cancelled".
        var cancelled = await gate.RunAsync<int>(Request(DangerLevel.Change), _ => throw new OperationCanceledException());
        Assert.Equal(GateStatus.Cancelled, cancelled.Status);
        Assert.Equal(["Requested", "Failed: bad ***", "Requested", "Cancelled"], audit.Rows.Select(r => r.Result));
    }

    [Fact]
    public void Danger_policy_promotes_and_picks_the_phrase()
    {
        // Targets carry no customer id, so no production lock applies in these checks.
        ActionTarget T(int i) => new(i, "h" + i, null);
        var two = new ActionRequest("a", "t", DangerLevel.Change, [T(1), T(2)]);
        // Change on two targets is promoted to Disruptive, while Read stays Read whatever the
        // target count.
        Assert.Equal(DangerLevel.Disruptive, DangerPolicy.Effective(two));
        Assert.Equal(DangerLevel.Read, DangerPolicy.Effective(two with { Danger = DangerLevel.Read }));

        // A user script declared as Read is raised to Change, and to Disruptive once it has two
        // targets.
        var script = new ActionRequest("a", "t", DangerLevel.Read, [T(1)], IsUserScript: true);
        Assert.Equal(DangerLevel.Change, DangerPolicy.Effective(script));
        Assert.Equal(DangerLevel.Disruptive, DangerPolicy.Effective(script with { Targets = [T(1), T(2)] }));

        // A Read scan of a public range still needs confirmation, with the phrase "confirm"; the
        // same scan without PublicRange at Change needs no phrase at all (null).
        var scan = new ActionRequest("scan", "t", DangerLevel.Read, [T(1)], PublicRange: true);
        Assert.True(DangerPolicy.NeedsConfirmation(scan, DangerLevel.Read));
        Assert.Equal("confirm", DangerPolicy.RequiredPhrase(scan, DangerLevel.Read));
        Assert.Null(DangerPolicy.RequiredPhrase(scan with { PublicRange = false }, DangerLevel.Change));

        // Above ten targets the required phrase is the target count ("11") instead of the verb; at
        // exactly ten it falls back to the verb "restart".
        var eleven = new ActionRequest("a", "t", DangerLevel.Disruptive, Enumerable.Range(1, 11).Select(T).ToList(), Verb: "restart");
        Assert.Equal("11", DangerPolicy.RequiredPhrase(eleven, DangerLevel.Disruptive));
        Assert.Equal("restart", DangerPolicy.RequiredPhrase(eleven with { Targets = eleven.Targets.Take(10).ToList() }, DangerLevel.Disruptive));
    }
}
