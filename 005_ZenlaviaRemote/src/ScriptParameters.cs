using System.Management.Automation.Language;
namespace Zenlavia.Remote;

/// <summary>
/// Reads a script's own <c>param()</c> block rather than having each script declare its
/// parameters a second time somewhere else.
///
/// <para>Two declarations would drift, and a drift means the form offers a field the script does
/// not accept, or misses one it does.</para>
/// </summary>
public static class ScriptParameters
{
    /// <param name="Mandatory">
    /// <c>true</c> when the script marks the parameter <c>[Parameter(Mandatory=$true)]</c>, in any
    /// casing, as PowerShell reads attribute names.
    /// </param>
    public sealed record Param(string Name, string Type, bool Mandatory, string? Default);

    /// <summary>
    /// Returns an empty list when there is no param block. Only the first parse error is reported,
    /// and parameters are still read from whatever the parser recovered.
    /// </summary>
    public static IReadOnlyList<Param> Parse(string script, out string? error)
    {
        var ast = Parser.ParseInput(script, out _, out var errors);
        error = errors.Length > 0 ? errors[0].Message : null;

        if (ast.ParamBlock is null)
            return [];

        // Type is the static type's short name, so an untyped parameter reads as Object. Default
        // is the literal source text, not an evaluated value.
        return ast.ParamBlock.Parameters.Select(p => new Param(
            Name: p.Name.VariablePath.UserPath,
            Type: p.StaticType.Name,
            Mandatory: p.Attributes.OfType<AttributeAst>().Any(a =>
                a.TypeName.Name.Equals("Parameter", StringComparison.OrdinalIgnoreCase)
                && a.NamedArguments.Any(n => n.ArgumentName.Equals("Mandatory", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(n.Argument?.Extent.Text, "$false", StringComparison.OrdinalIgnoreCase))),
            Default: p.DefaultValue?.Extent.Text)).ToList();
    }
}
