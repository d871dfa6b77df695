using System;
using Telreria.Unencrypted;

namespace Telreria
{
    /// <summary>
    /// Makes the BrowserCandidate the browser is offered for an account: where to find it (its
    /// item link) and what to show, never a secret. Whether a password or an MFA code is there
    /// is told by flags only; browser.get hands out the values.
    /// </summary>
    public static class BrowserCandidates
    {
        /// <summary>
        /// Null for no account, or for a kind of account that has no item link.
        /// </summary>
        public static BrowserCandidate? From(UnencryptedAccount? account)
        {
            if (account == null) { return null; }

            var candidate = new BrowserCandidate
            {
                // What browser.get would hand out, as flags: the same GetCredential slots and
                // OTPAuth test it uses.
                UserName = account.GetCredential(Consts.GetWhat.UserName)[0],
                HasPassword = !string.IsNullOrEmpty(account.GetCredential(Consts.GetWhat.Password)[1]),
                HasOTP = account.OTPAuth != null,
                IsOld = account.IsOld,
                LastChanged = account.LastChanged,
            };
            // A credential that holds only an MFA secret fills a code field, not a login.
            candidate.AccountType = candidate.HasOTP && !candidate.HasPassword && string.IsNullOrEmpty(candidate.UserName) ? "otp" : "login";

            switch (account)
            {
                case UnencryptedTechAccount tech:
                    candidate.Uri = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Tech, tech.GuidAsGuid);
                    candidate.Types = TechClientURI.URIGuidTypes.Tech;
                    candidate.Name = tech.Name;
                    candidate.Site = tech.Site;
                    candidate.Description = tech.Description;
                    break;

                case UnencryptedVaultAccount vault:
                    candidate.Uri = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, vault.VaultPasswordGuid);
                    candidate.Types = TechClientURI.URIGuidTypes.Vault;
                    candidate.Name = vault.Name;
                    candidate.Site = vault.Site;
                    candidate.Description = vault.Description;
                    candidate.VaultName = vault.VaultName;
                    candidate.IsShared = vault.IsShared;
                    break;

                case UnencryptedManagedAccount managed:
                    candidate.Uri = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Agent, managed.AgentGuid);
                    candidate.Types = TechClientURI.URIGuidTypes.Agent;
                    // Named as the Agent Passwords list names it.
                    candidate.Name = !string.IsNullOrWhiteSpace(managed.FriendlyName) ? managed.FriendlyName
                        : !string.IsNullOrWhiteSpace(managed.DomainName) ? managed.DomainName + "\\" + managed.MachineName
                        : managed.MachineName;
                    candidate.AgentName = managed.DomainName;
                    candidate.AgentType = managed.AgentType;
                    candidate.Status = managed.Status;
                    candidate.FriendlyName = managed.FriendlyName;
                    candidate.MachineName = managed.MachineName;
                    candidate.RmmName = managed.RmmName;
                    candidate.ForcePasswordRotationRequest = managed.ForcePasswordRotationRequest;
                    break;

                default:
                    return null;
            }

            return candidate;
        }
    }
}
