namespace Zenlavia.App.ViewModels;

/// <summary>One row of the Health cards grid: a customer and its roll-up counts.</summary>
public sealed record HealthRow(string Customer, int Up, int Down, int Unknown);
