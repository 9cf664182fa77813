/*
 * Immutable result records summarising each customer's counts and recent support, and each
 * technician's session activity totals.
 */
using Zenlavia.Core;
using Zenlavia.Data;

namespace Zenlavia.Services;

public sealed record CustomerOverview(Customer Customer, int Hosts, int Devices, int OnlineDevices, int OpenNotifications, int MonitorsUp, int MonitorsDown, int SessionsLast30Days, TimeSpan SupportTimeLast30Days, IReadOnlyList<string> Technicians)
{
    /// <summary>
    /// Any down monitor wins; with none down, zero monitors up means the customer is not monitored.
    /// </summary>
    public string Health => MonitorsDown > 0 ? "Attention" : MonitorsUp > 0 ? "Healthy" : "Not monitored";
}

public sealed record TechnicianActivity(string Technician, int Sessions, TimeSpan TotalTime, int Commands, int PowerOperations);
