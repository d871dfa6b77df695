using Telreria.Unencrypted;

namespace Telreria.TechClient;

/// <summary>
/// Specializes RSDataGridViewModel for UnencryptedTechAccount items, adding no members of its own.
/// </summary>
public class TechPasswordsViewModel : RSDataGridViewModel<UnencryptedTechAccount>
{
    public TechPasswordsViewModel()
    {
    }
}
