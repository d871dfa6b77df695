using Telreria.Unencrypted;

namespace Telreria.TechClient
{
	public class ElevateRequestsControlViewModel : RSDataGridViewModel<ElevateRequestRow>
	{
		private bool buttonsEnabled;
		public bool ButtonsEnabled
		{
			get {
				return buttonsEnabled;
			}
			set {
				SetProperty(ref buttonsEnabled, value, nameof(ButtonsEnabled));
			}
		}
	}
}
