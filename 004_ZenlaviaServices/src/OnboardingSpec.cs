/*
 * Mutable settings holder for onboarding; every collection starts empty, so properties absent from
 * JSON stay empty rather than null.
 */
using System.Text.Json;
using Zenlavia.Core;

namespace Zenlavia.Services;

public sealed class OnboardingSpec
{
    public List<string> Sites { get; set; } = [];
    public List<string> Groups { get; set; } = [];
    public List<SavedCommand> Commands { get; set; } = [];
    public List<string> Folders { get; set; } = [];
    public string Notes { get; set; } = "";
}
