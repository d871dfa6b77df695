/*
 * Turns an account info request from the REST data into a row that fits the unencrypted account
 * interface, and looks up the managed account for the request's own domain and for its target
 * domain. The constructor and ResolveManaged run the same lookups, so a row made before the
 * managed accounts were loaded can be refreshed later. GetCredential, PostUsage and the
 * search-hash updates do no work for these rows.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text.Json;
using System.Web;
using System.Linq;
using static Telreria.RESTData;

namespace Telreria.Unencrypted {
	public class LoginRequestRow : UnencryptedAccount {
		public AccountInfoRequest Original { get; set; }
		public UnencryptedManagedAccount Managed { get; set; }
		public UnencryptedManagedAccount ToManaged { get; set; }
		public Domain Domain { get; set; }
		public Domain ToDomain { get; set; }
		public string RequestPublicKey { get; set; }
		public DateTime RequestCentralHostDateTime { get; set; }
		public DateTime RequestDateTime { get; set; }
		public List<UnencryptedManagedAccount> ManagedAsList { get; set; } = new List<UnencryptedManagedAccount>();
		/// <summary>
		/// The request's domain; two requests for one domain share it.
		/// </summary>
		public override int Id => Domain.DomainId;


		public LoginRequestRow(AccountInfoRequest src) {
			Original = src;
			Domain = src.Domain;
			ToDomain = src.ToDomain;
			RequestPublicKey = src.RequestPublicKey;
			RequestCentralHostDateTime = src.RequestCentralHostDateTime;
			// RequestCentralHostDateTime keeps the value as received, and this copy is its
			// ToLocalTime form, which treats a value of unspecified kind as UTC.
			RequestDateTime = src.RequestCentralHostDateTime.ToLocalTime();
			Managed = UnencryptedManagedAccount.GetUnencryptedManagedAccountById(src.Domain.DomainId);
			// When both domains have the same guid, the target reuses the managed account already
			// found instead of looking it up a second time.
			if (src.ToDomain.DomainGuid == src.Domain.DomainGuid) {
				ToManaged = Managed;
			} else { ToManaged = UnencryptedManagedAccount.GetUnencryptedManagedAccountById(src.ToDomain.DomainId); }
			// ManagedAsList holds the source managed account only when the target domain id
			// differs and the lookup found an account; otherwise it stays empty.
			if (Domain.DomainId != ToDomain.DomainId && Managed != null) { ManagedAsList.Add(Managed); }
		}
		/// <summary>
		/// Repeats the constructor's lookups, for when the managed accounts were loaded after the row was made.
		/// </summary>
		public void ResolveManaged() {
			Managed = UnencryptedManagedAccount.GetUnencryptedManagedAccountById(Domain.DomainId);
			if (ToDomain.DomainGuid == Domain.DomainGuid) {
				ToManaged = Managed;
			} else { ToManaged = UnencryptedManagedAccount.GetUnencryptedManagedAccountById(ToDomain.DomainId); }
			// Clearing first means repeated calls never leave more than one entry.
			ManagedAsList.Clear();
			if (Domain.DomainId != ToDomain.DomainId && Managed != null) { ManagedAsList.Add(Managed); }
		}
		public static IEnumerable<LoginRequestRow> FromRestData(IEnumerable<AccountInfoRequest> ais) {
			// Select is lazy, so each enumeration builds new rows and repeats the lookups.
			return ais.Select(ai => new LoginRequestRow(ai));
		}

		/// <summary>
		/// Returns an empty array whatever getWhat is.
		/// </summary>
		public override string[] GetCredential(Consts.GetWhat getWhat) {
			return new string[] { };
		}

		public override bool PostUsage(string usageType) {
			return true;
		}

		public override void UpdateSearchHash() { }
		public override void UpdateSearchHashGuids() { }
	}
}
