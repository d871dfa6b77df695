using Telreria.Unencrypted;

namespace Telreria.TechClient;

public record ImportFieldChoice(ImportField Field, string Label);

/// <summary>
/// A null Vault marks a destination that is not a vault.
/// </summary>
public record ImportDestination(string Label, VaultData? Vault)
{
	public bool IsVault => Vault is not null;
}
