/*
 * Holds the flags the managed-accounts view binds to, on top of the shared tree view model: JIT
 * button states, the rotation-request flag and six type toggles. The type toggles start on, and
 * the other flags start off. The getters of JitCanEnable and JitCanDisable are masked by
 * JitCanShow, so neither reads true while JitCanShow is false.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
	public class ManagedPasswordsViewModel : PasswordsTreeViewModel<UnencryptedManagedAccount>
	{
		private bool jitCanShow = false;
		/// <summary>
		/// Setting this also rewrites JitCanEnable through its getter, which already sees the new
		/// value: false clears the stored enable flag, and true leaves it as it was. JitCanDisable
		/// keeps its stored value and is masked only by its getter.
		/// </summary>
		public bool JitCanShow
		{
			get
			{
				return jitCanShow;
			}
			set
			{
				SetProperty(ref jitCanShow, value, nameof(JitCanShow));
				JitCanEnable = value && JitCanEnable;
			}
		}

		private bool jitButtonsEnabled = false;
		public bool JitButtonsEnabled
		{
			get
			{
				return jitButtonsEnabled;
			}
			set
			{
				SetProperty(ref jitButtonsEnabled, value, nameof(JitButtonsEnabled));
			}
		}

		private bool jitCanEnable = false;
		public bool JitCanEnable
		{
			get
			{
				return JitCanShow && jitCanEnable;
			}
			set
			{
				SetProperty(ref jitCanEnable, value, nameof(JitCanEnable));
			}
		}

		private bool jitCanDisable = false;
		public bool JitCanDisable
		{
			get
			{
				return JitCanShow && jitCanDisable;
			}
			set
			{
				SetProperty(ref jitCanDisable, value, nameof(JitCanDisable));
			}
		}

		private bool canForcePasswordRotationRequest = false;
		public bool CanForcePasswordRotationRequest
		{
			get
			{
				return canForcePasswordRotationRequest;
			}
			set
			{
				SetProperty(ref canForcePasswordRotationRequest, value, nameof(CanForcePasswordRotationRequest));
			}
		}

		/// <summary>
		/// The six type toggles default to on; ManagedPasswordsControl saves them as options and
		/// reads them back, switching groups back on when every toggle in them is off.
		/// </summary>
		private bool typeToggleDChecked = true;
		public bool TypeToggleDChecked
		{
			get
			{
				return typeToggleDChecked;
			}
			set
			{
				SetProperty(ref typeToggleDChecked, value, nameof(TypeToggleDChecked));
			}
		}

		private bool typeToggleAChecked = true;
		public bool TypeToggleAChecked
		{
			get
			{
				return typeToggleAChecked;
			}
			set
			{
				SetProperty(ref typeToggleAChecked, value, nameof(TypeToggleAChecked));
			}
		}

		private bool typeToggleMChecked = true;
		public bool TypeToggleMChecked
		{
			get
			{
				return typeToggleMChecked;
			}
			set
			{
				SetProperty(ref typeToggleMChecked, value, nameof(TypeToggleMChecked));
			}
		}

		private bool typeToggleLChecked = true;
		public bool TypeToggleLChecked
		{
			get
			{
				return typeToggleLChecked;
			}
			set
			{
				SetProperty(ref typeToggleLChecked, value, nameof(TypeToggleLChecked));
			}
		}

		private bool typeToggleSChecked = true;
		public bool TypeToggleSChecked
		{
			get
			{
				return typeToggleSChecked;
			}
			set
			{
				SetProperty(ref typeToggleSChecked, value, nameof(TypeToggleSChecked));
			}
		}

		private bool typeToggleUChecked = true;
		public bool TypeToggleUChecked
		{
			get
			{
				return typeToggleUChecked;
			}
			set
			{
				SetProperty(ref typeToggleUChecked, value, nameof(TypeToggleUChecked));
			}
		}
	}
}
