namespace Zenlavia.Core;

/// <summary>
/// One place an action applies: a host, a file on it, or nothing at all.
/// </summary>
/// <param name="HostId">The host the target belongs to; null for targets with no host.</param>
/// <param name="Name">A short human-readable label for the confirmation list.</param>
/// <param name="CustomerId">The customer the action applies to; null for host- or global-scope actions.</param>
public sealed record ActionTarget(
    long? HostId,
    string Name,
    long? CustomerId);

/// <summary>
/// What a user (or the agent) is about to ask the app to do. The danger level is
/// declared on the action, so a new command inherits the right gate rather than
/// relying on someone remembering to add one.
/// </summary>
/// <param name="ActionId">The wire/catalogue identity, e.g. save_customer_files.</param>
/// <param name="Title">The label shown in the preview, e.g. "Save files" — not the raw id.</param>
/// <param name="Danger">The action's own declared level, before any rule raises it.</param>
/// <param name="Targets">What it applies to. More than one target promotes a Change-level call.</param>
/// <param name="Parameters">Optional extra values (e.g. a schedule's date/time) the receiving
/// service folds into the action.</param>
/// <param name="Verb">The custom confirmation word for a Disruptive-level action, typed
/// in the gate instead of the word "confirm"; empty leaves "confirm".</param>
/// <param name="IsUserScript">Whether the action runs a script on the device rather than on the host.
/// Promoted to at least Change when set.</param>
/// <param name="PublicRange">Whether the action works over a wide IP range, so it asks the user even
/// at the lowest level and for a single target.</param>
/// <param name="Quiet">Whether to skip the on-screen notice once the action completes.</param>
public sealed record ActionRequest(
    string ActionId,
    string Title,
    DangerLevel Danger,
    IReadOnlyList<ActionTarget> Targets,
    IReadOnlyDictionary<string, object?>? Parameters = null,
    string Verb = "",
    bool IsUserScript = false,
    bool PublicRange = false,
    bool Quiet = false);

/// <summary>What the app must show and what the user must confirm.</summary>
/// <param name="Title">Whole-action title; never a per-target title.</param>
/// <param name="Danger">The effective level, i.e. after the promotion rules.</param>
/// <param name="Targets">Every affected name, for example 'Customer1'</param>
/// <param name="Details">The concrete change: ports, signals, files.</param>
/// <param name="RequiredPhrase">Disruptive only: the word that must be typed in to proceed.</param>
public sealed record ConfirmationRequest(
    string Title,
    DangerLevel Danger,
    IReadOnlyList<string> Targets,
    string Details,
    string? RequiredPhrase);

/// <summary>The user's decision. Cancel and Escape are both denial.</summary>
public sealed record ConfirmationResponse(bool Accepted, string TypedPhrase = "")
{
    /// <summary>
    /// Shared instance for a denial; its TypedPhrase is empty.
    /// </summary>
    public static readonly ConfirmationResponse Declined = new(false);
}

/// <summary>The result of asking the gate to run an action.</summary>
/// <param name="Status">Whether the action ran, exactly what a caller branches on.</param>
/// <param name="Value">The executor's return value when the action ran; default otherwise.</param>
/// <param name="Message">A human-readable note for the caller, such as why a decline happened.</param>
public sealed record GateOutcome<T>(GateStatus Status, T? Value, string Message)
{
    /// <summary>
    /// This is true only for Executed; every other status means Value is default.
    /// </summary>
    public bool Executed => Status == GateStatus.Executed;
}
