/*
 * Flattens a vault share request message into a row. The request id becomes Id, and the manager
 * email, the vault name and description, the tech's email and name, the local share time and the
 * wrapped credentials are copied out at construction. VaultKeyName and VaultKeyId are read from
 * the kept message on each access, so a vault id of 42 gives "Vault42" and "42".
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text.Json;
using System.Web;
using System.Linq;
using static Telreria.RESTData;

namespace Telreria.Unencrypted {
	public class VaultShareMessageRow : DataRow {
		public VaultShareRequestMessage Original;
		public override int Id { get; }
		public VaultShareMessageRow(VaultShareRequestMessage vsrm) {
			Original = vsrm;
			Id = vsrm.Request.VaultShareRequestId;
			ShareByManagerEmail = vsrm.Request.ShareByManagerEmail;
			VaultName = vsrm.Vault.Name;
			Description = vsrm.Vault.Description;
			TechEmail = vsrm.Tech.Email;
			TechUserName = vsrm.Tech.Name;
			ShareRequestDateTime = vsrm.Request.ShareRequestDateTime.ToLocalTime();
			// ToList runs the wrapping once, so later reads of VaultCredentials do not enumerate
			// the message's credentials again.
			VaultCredentials = vsrm.Credentials.Select(c => new VaultCredentialData(c)).ToList();
		}
		public string ShareByManagerEmail { get; set; }
		public string VaultName { get; set; }
		public string Description { get; set; }
		public string TechEmail { get; set; }
		public string TechUserName { get; set; }
		public DateTime ShareRequestDateTime { get; set; }
		public List<VaultCredentialData> VaultCredentials { get; set; }
		public string VaultKeyName { get { return $"Vault{Original.Vault.VaultId}"; } }
		public string VaultKeyId { get { return $"{Original.Vault.VaultId}"; } }
		public static IEnumerable<VaultShareMessageRow> FromRestData(IEnumerable<VaultShareRequestMessage> ais) {
			return ais.Select(ai => new VaultShareMessageRow(ai));
		}
	}
}
