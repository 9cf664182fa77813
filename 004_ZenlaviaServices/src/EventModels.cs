using Zenlavia.Core;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>Events of one provider and id collapsed into one row, so repeated noise reads as a count.
/// Level is the most severe seen (1 Critical … 4 Information); Hosts counts distinct hosts.</summary>
public sealed record EventGroup(string Provider, int EventId, int Level, int Count, int Hosts,
    DateTimeOffset First, DateTimeOffset Last, string SampleMessage);

/// <summary>One provider and id across hosts: how often each host logged it, to tell a fleet-wide fault from one machine.</summary>
public sealed record EventComparisonRow(string Provider, int EventId, string Level, IReadOnlyDictionary<string, int> CountByHost);

/// <summary>A host's answer to an event query. Status says why Events may be empty (error, not authorised), so an
/// unreadable log is never shown as a quiet one.</summary>
public sealed record HostEventResult(ManagedHost Host, IReadOnlyList<EventRecordInfo> Events, string Status);
