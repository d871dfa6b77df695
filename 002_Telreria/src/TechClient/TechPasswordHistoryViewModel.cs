/*
 * Supplies a view model for a data grid of UnencryptedTechArchive rows and adds nothing to the
 * inherited RSDataGridViewModel.
 */
using System.Windows;
using System.Windows.Controls;

using Telreria.Unencrypted;

using static Telreria.RESTData;

namespace Telreria.TechClient
{
    public class TechPasswordHistoryViewModel : RSDataGridViewModel<UnencryptedTechArchive>
    {
        // use inherited
    }
}
