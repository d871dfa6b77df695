using Telreria.Unencrypted;

namespace Telreria.TechClient;

/// <summary>
/// What a CSV column is imported as. Ignore is the default; header names are matched against
/// these names.
/// </summary>
public enum ImportField
{
	Ignore,
	Name,
	Site,
	Description,
	UserName,
	Password,
	SecondFactor,
	Note,
	AccountLeaf,
}

public record ImportFieldChoice(ImportField Field, string Label);

/// <summary>
/// A null Vault marks a destination that is not a vault.
/// </summary>
public record ImportDestination(string Label, VaultData? Vault)
{
	public bool IsVault => Vault is not null;
}
