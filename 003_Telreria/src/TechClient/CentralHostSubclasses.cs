/*
 * Groups the host's endpoints into four helpers: Vault, Tech, Release and Login. Each helper holds
 * the CentralHost it was built with and turns a method call into a path and a request through it.
 * Most calls go through the signed wrappers, so they need the caller's SimpleRSAWrapper and follow
 * their rule of signing the time and path for bodiless requests and the JSON text otherwise. Key
 * registration, mobile share requests, options and releases use unsigned Get or Put directly. Many
 * methods catch exceptions and return an empty list, false or a failure object, so callers see
 * failure only through the returned value.
 */
using Telreria;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telreria.TechClient
{
    public partial class CentralHost : RESTClient
    {
        public class Vault
        {
            /// <summary>
            /// The owning host instance; every call here reads and changes that instance's nvc
            /// values.
            /// </summary>
            private CentralHost centralHost;

            public Vault(CentralHost centralHostIn)
            {
                centralHost = centralHostIn;
            }

            public RESTData.SimpleReturn SendVaultPrivateKey(int VaultId, string forTechPublicKey, RSA vaultKey, RSA techKey)
            {
                // The vault's private key is encrypted to the receiving tech's public key, so it
                // travels only in that encrypted form. The request itself is signed with the
                // sending tech's key.
                RSA recipientKey = new RSA() { PublicKey = forTechPublicKey };
                return centralHost.PutAuthedObject(new SimpleRSAWrapper(techKey), "/tech/vault/" + VaultId + "/tech", new RESTData.VaultShareKey() { VaultId=VaultId, TechPublicKey = forTechPublicKey, EncryptedVaultKey = recipientKey.EncryptS(vaultKey.PrivateKey) }, new RESTData.SimpleDefault("Request failed; default return."));
            }

            public RESTData.SimpleReturn DenyVaultShareRequest(int VaultShareRequestId, SimpleRSAWrapper keys)
            {
                // Signed DELETE with no body, so the signature covers the time and this share
                // request's path.
                return centralHost.DeleteAuthedObject(keys, "/tech/vault/sharerequest/" + VaultShareRequestId, new RESTData.SimpleDefault("Request failed; default return."));
            }

            public List<RESTData.VaultPassword> GetAllClientCredentials(SimpleRSAWrapper keys)
            {
                return centralHost.GetAuthedObject(keys, "/tech/vault/allclientcredentials", new List<RESTData.VaultPassword>());
            }

            public async Task<List<RESTData.VaultPassword>> GetAllClientCredentialsAsync(SimpleRSAWrapper keys)
            {
                return await centralHost.AsyncGetAuthedObject(keys, "/tech/vault/allclientcredentials", new List<RESTData.VaultPassword>());
            }

            public RESTData.SimpleReturn UpdateCredential(RESTData.VaultPassword newVaultPassword, int VaultId, SimpleRSAWrapper techKey)
            {
                // The path combines the vault id and the password id, and the serialized password
                // is non-empty, so the body is signed.
                return centralHost.PutAuthedJSON(techKey, "/tech/vault/" + VaultId + "/" + newVaultPassword.VaultPasswordId, JSON.Serialize(newVaultPassword), new RESTData.SimpleDefault("Request failed; default return."));
            }

            public List<RESTData.Vault> GetVaultListAll(SimpleRSAWrapper keys)
            {
                // An empty list is the value passed for a reply that does not read as a vault
                // list.
                return centralHost.GetAuthedObject(keys, "/tech/vault/listall", new List<RESTData.Vault>());
            }

            public async Task<List<RESTData.Vault>> GetVaultListAllAsync(SimpleRSAWrapper keys)
            {
                return await centralHost.AsyncGetAuthedObject(keys, "/tech/vault/listall", new List<RESTData.Vault>());
            }

            public List<RESTData.VaultShareRequestMessage> GetShareRequestMessages(SimpleRSAWrapper keys)
            {
                // Signed GET; an empty list is the value passed for an unreadable reply.
                return centralHost.GetAuthedObject(keys, "/tech/vault/sharerequestmessages", new List<RESTData.VaultShareRequestMessage>());
            }
        }

        public class Tech
        {
            private CentralHost centralHost;

            public Tech(CentralHost centralHostIn)
            {
                centralHost = centralHostIn;
            }

            public List<RESTData.AccountInfo> GetAccountInfoList(SimpleRSAWrapper keys)
            {
                // Signed GET with no body, so the signature covers the time and
                // "/tech/account_info/list".
                return centralHost.GetAuthedObject(keys, "/tech/account_info/list", new List<RESTData.AccountInfo>());
            }

            public async Task<List<RESTData.AccountInfo>> GetAccountInfoListAsync(SimpleRSAWrapper keys)
            {
                return await centralHost.AsyncGetAuthedObject(keys, "/tech/account_info/list", new List<RESTData.AccountInfo>());
            }

            public List<RESTData.AccountInfo> GetAccountInfo(int DomainId, SimpleRSAWrapper keys)
            {
                // The domain id is part of the path, so it is covered by the time-and-path
                // signature.
                return centralHost.GetAuthedObject(keys, $"/tech/account_info/{DomainId}", new List<RESTData.AccountInfo>());
            }

            public async Task<List<RESTData.AccountInfo>> GetAccountInfoAsync(int DomainId, SimpleRSAWrapper keys)
            {
                return await centralHost.AsyncGetAuthedObject(keys, $"/tech/account_info/{DomainId}", new List<RESTData.AccountInfo>());
            }

            public bool PostAccountUsageSigned(int DomainId, string how, SimpleRSAWrapper keys)
            {
                // Returns false without sending anything when CheckConnection(false) fails.
                if (!centralHost.CheckConnection(false))
                {
                    return false;
                }
                try
                {
                    // The null body makes PutAuthed sign the time and path. With DomainId 12 and
                    // how "x", the path is "/tech/account/12/used/x" and the signed text is
                    // "<time> *** /tech/account/12/used/x". Any exception, including a recorded
                    // one rethrown by PutAuthed, becomes false.
                    return centralHost.PutAuthedJSON(keys, $"/tech/account/{DomainId}/used/{how}", null, new RESTData.SimpleDefault("PostAccountUsage request failed to get a response.")).Success;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public bool PostTechPasswordUsageSigned(int TechPasswordId, string how, SimpleRSAWrapper keys)
            {
                if (!centralHost.CheckConnection(false))
                {
                    return false;
                }
                try
                {
                    // Same flow as PostAccountUsageSigned, with the tech password id in the path.
                    return centralHost.PutAuthedJSON(keys, $"/tech/techpassword/{TechPasswordId}/used/{how}", null, new RESTData.SimpleDefault("PostTechPasswordUsageSigned request failed to get a response.")).Success;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public bool PostVaultPasswordUsageSigned(int VaultPasswordId, string how, SimpleRSAWrapper keys)
            {
                if (!centralHost.CheckConnection(false))
                {
                    return false;
                }
                try
                {
                    // Same flow, using the /tech/vault/{id}/used/{how} path with the vault
                    // password id.
                    return centralHost.PutAuthedJSON(keys, $"/tech/vault/{VaultPasswordId}/used/{how}", null, new RESTData.SimpleDefault("PostVaultPasswordUsage request failed to get a response.")).Success;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Allows the client to post the encrypted second factor of an account.
            /// </summary>
            public RESTData.SimpleReturn PostAccountInfoSecondFactor(int DomainId, string EncryptedSecondFactor, SimpleRSAWrapper keys)
            {
                // The body carries the local DateTime.Now as CreatedDateTime, and the signature
                // covers that serialized JSON.
                return centralHost.PutAuthedObject(keys, "/tech/account_info/secondfactor", new RESTData.AccountInfo() { DomainId=DomainId, EncryptedSecondFactor=EncryptedSecondFactor, CreatedDateTime=DateTime.Now, }, new RESTData.SimpleDefault("PostAccountInfoSecondFactor request failed to get a response."));
            }

            public List<RESTData.ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, SimpleRSAWrapper keys)
            {
                // Returns the full history for the domain; the overload below narrows it to a
                // range of days.
                return centralHost.GetAuthedObject(keys, $"/tech/account_info/history/{DomainId}", new List<RESTData.ArchiveAccountInfo>());
            }

            public List<RESTData.TechPasswordArchive> GetArchiveTechPasswordInfoList(int TechPasswordId, SimpleRSAWrapper keys)
            {
                return centralHost.GetAuthedObject(keys, $"/tech/techpassword/history/{TechPasswordId}", new List<RESTData.TechPasswordArchive>());
            }

            public List<RESTData.ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, int StartDaysAgo, int EndDaysAgo, SimpleRSAWrapper keys)
            {
                // The two day counts are appended as extra path segments after the domain id.
                return centralHost.GetAuthedObject(keys, $"/tech/account_info/history/{DomainId}/{StartDaysAgo}/{EndDaysAgo}", new List<RESTData.ArchiveAccountInfo>());
            }

            public List<RESTData.VaultPasswordArchive> GetArchiveVaultPasswordInfoList(int VaultPasswordId, SimpleRSAWrapper keys)
            {
                // Signed GET; an empty list is the value passed for an unreadable reply.
                return centralHost.GetAuthedObject(keys, $"/tech/vaultpassword/history/{VaultPasswordId}", new List<RESTData.VaultPasswordArchive>());
            }

            /// <summary>
            /// This posts the data into CentralHost to establish the tech's public key and basic identifying information.
            /// No return data is offered, but a SimpleReturn object is provided so you can inspect errors in case there pops up.
            /// </summary>
            /// <param name="phone">Optional.</param>
            public RESTData.SimpleReturn PostKeyInfo(string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
            {
                // Sent with a plain Put, so no signature is made; only the nvc values already on
                // the instance, such as ClientGuid and TechPublicKey, go along.
                HttpContent content = new StringContent(JSON.Serialize(new RESTData.Tech() { Name = Name, FirstName = FirstName, LastName = LastName, Email = Email, Phone = phone, PublicKey = PublicKey }), Encoding.UTF8, "application/json");
                string responseStr = centralHost.Put("/tech/info", content);
                return centralHost.Deserialize(responseStr, new RESTData.SimpleDefault("Failed to get a response from CentralHost in PostKeyInfo."));
            }

            public RESTData.SimpleReturn PostKeyInfo2(SimpleRSAWrapper keys, string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
            {
                HttpContent content = new StringContent(JSON.Serialize(new RESTData.Tech() { Name = Name, FirstName = FirstName, LastName = LastName, Email = Email, Phone = phone, PublicKey = PublicKey }), Encoding.UTF8, "application/json");
                // First step: register the details and read the reply as a TechKeyHolding.
                string responseStr = centralHost.Put("/tech/info2/holding", content);
                var tkh = centralHost.Deserialize(responseStr, new RESTData.TechKeyHolding());
                // Second step: the host's encrypted challenge is decrypted with the private key in
                // keys and sent back with the holding id, so the host can match this answer to the
                // first step.
                HttpContent answerContent = new StringContent(JSON.Serialize(new RESTData.TechKeyAnswer() { TechChallenge = keys.DecryptS(tkh.EncryptedTechChallenge), TechKeyHoldingId = tkh.TechKeyHoldingId }), Encoding.UTF8, "application/json");
                responseStr = centralHost.Put("/tech/info2", answerContent);
                return centralHost.Deserialize(responseStr, new RESTData.SimpleDefault("PostKeyInfo2 failed to get a response."));
            }

            public async Task<List<RESTData.TechPassword>> GetTechPasswordListAsync(SimpleRSAWrapper keys)
            {
                return await centralHost.AsyncGetAuthedObject(keys, "/tech/techpassword", new List<RESTData.TechPassword>());
            }

            public List<RESTData.TechPassword> GetTechPasswordList(SimpleRSAWrapper keys)
            {
                return centralHost.GetAuthedObject(keys, "/tech/techpassword", new List<RESTData.TechPassword>());
            }

            public Dictionary<string, string> GetOptionsCached(ref Options options)
            {
                // An empty result, whether the host sent none or GetOptions swallowed an
                // exception, takes the cache branch.
                Dictionary<string, string> CHOptions = GetOptions();
                if (CHOptions.Count == 0)
                {
                    // do not delete cached. Just use the cache if we have one.
                    CHOptions.Clear();
                    foreach (var o in Options.TechClientOptionNames)
                    {
                        // Each known option name is read from local storage under the
                        // CentralHostOption prefix; nothing is saved on this branch.
                        CHOptions.Add(o, options.GetOptionString(Options.CentralHostOption + o));
                    }
                }
                else
                {
                    // CentralHost must have all options
                    foreach (var o in Options.TechClientOptionNames)
                    {
                        if (!CHOptions.ContainsKey(o))
                        {
                            // Names the host left out are filled with an empty string, so the
                            // returned dictionary always has an entry for every
                            // TechClientOptionNames item.
                            CHOptions.Add(o, "");
                            LoggingFunction?.Invoke($"CentralHost did not return the option '{o}'.", BasicLogger.LogLevels.Debug);
                        }
                    }
                    // CentralHost can have more options, thats OK. They are not used.
                    // We must remove options that no longer exist
                    foreach (string local in options.GetAllCentralHostOptions())
                    {
                        if (!CHOptions.ContainsKey(local))
                        {
                            // Locally cached host options that the host no longer returns are
                            // deleted from local storage.
                            options.DeleteOption(Options.CentralHostOption + local);
                        }
                    }
                    // CentralHost can have different values and we sync them.
                    // Whatever we gave Central Host earlier won't matter after we do this.
                    foreach (var co in CHOptions)
                    {
                        // With names A and B, host reply {A:"1", C:"2"} and a cached D, B is added
                        // as "", D is deleted, and A="1", B="" and C="2" are stored and then
                        // saved. The returned dictionary includes C.
                        options.SetOptionString(Options.CentralHostOption + co.Key, co.Value, false);
                    }
                    // Save all these options
                    options.Save();
                }
                return CHOptions;
            }

            public Dictionary<string, string> GetOptions()
            {
                Dictionary<string, string> CHOptions = new Dictionary<string, string>();
                try
                {
                    // Unsigned, so no keys are needed. Any exception is logged at Debug level and
                    // turned into an empty dictionary, which GetOptionsCached treats as a cue to
                    // use its cache.
                    return centralHost.GetObjectUnsigned("/tech/options/all", new Dictionary<string, string>()); ;
                }
                catch (Exception ex)
                {
                    LoggingFunction?.Invoke($"Exception loading client options from CH: {ex.Message}", BasicLogger.LogLevels.Debug);
                    // do not delete cached. Just use the cache if we have one.
                    return new Dictionary<string, string>(); ;
                }
            }

            public RESTData.SimpleReturn PostTechPassword(RESTData.TechPassword t, SimpleRSAWrapper keys)
            {
                // The password id is in the path, and the signature covers the serialized password
                // object.
                return centralHost.PutAuthedObject(keys, $"/tech/techpassword/{t.TechPasswordId}", t, new RESTData.SimpleDefault("PostTechPassword failed to get a response."));
            }

            public RESTData.SimpleReturn DeleteTechPassword(int TechPasswordId, SimpleRSAWrapper keys)
            {
                // Deletion is sent as a signed PUT to a delete path, with a stub TechPassword
                // holding only the id and the local time.
                return centralHost.PutAuthedObject(keys, $"/tech/techpassword/delete/{TechPasswordId}", new RESTData.TechPassword() { TechPasswordId=TechPasswordId, CreatedDateTime=DateTime.Now}, new RESTData.SimpleDefault("DeleteTechPassword failed to get a response."));
            }

            public RESTData.SimpleReturn PostAccountRequest(int DomainId, string Status, SimpleRSAWrapper keys)
            {
                // The requested status travels in the signed body together with the domain id and
                // the local time.
                return centralHost.PutAuthedObject(keys, $"/tech/account/jitrequest/{DomainId}", new RESTData.AccountInfo() { DomainId=DomainId, Status=Status, CreatedDateTime=DateTime.Now}, new RESTData.SimpleDefault("PostAccountRequest failed to get a response."));
            }

            public RESTData.SimpleReturn PostAccountIsHidden(int DomainId, bool isHidden, SimpleRSAWrapper keys)
            {
                // The flag is sent as int_data 1 or 0, and the domain id as string_data. The
                // random 16-character DataToSign makes each signed body different, even for the
                // same domain and flag.
                return centralHost.PutAuthedObject(keys, $"/tech/account/{DomainId}/ishidden", new RESTData.SignedRandomData() { CreatedDateTime = DateTime.Now, int_data=isHidden ? 1 : 0, DataToSign= PasswordGenerator.SuggestRandomPassword(16), string_data=DomainId.ToString(), datetime_data=DateTime.Now}, new RESTData.SimpleDefault("PostAccountIsHidden failed to get a response."));
            }

            public List<RESTData.AccountLeaf> GetLeafs(SimpleRSAWrapper keys)
            {
                try
                {
                    var rtn = centralHost.GetAuthedObject(keys, "/tech/leafs", new List<RESTData.AccountLeaf>());
                    // Leafs are sorted by Path with the default string comparer. Any exception
                    // yields an empty list, which looks the same to the caller as having no leafs.
                    return rtn.OrderBy(a => a.Path).ToList();
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountLeaf>();
                }
            }

            public List<RESTData.AccountLeaf> GetLeafsAccounts(SimpleRSAWrapper keys)
            {
                try
                {
                    var rtn = centralHost.GetAuthedObject(keys, "/tech/leafs/accounts", new List<RESTData.AccountLeaf>());
                    // Same sorting and empty-on-exception behavior as GetLeafs, for the accounts
                    // endpoint.
                    return rtn.OrderBy(a => a.Path).ToList();
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountLeaf>();
                }
            }

            public List<RESTData.AccountLeaf> GetLeafsVaults(SimpleRSAWrapper keys)
            {
                try
                {
                    var rtn = centralHost.GetAuthedObject(keys, "/tech/leafs/vaults", new List<RESTData.AccountLeaf>());
                    // Same sorting and empty-on-exception behavior as GetLeafs, for the vaults
                    // endpoint.
                    return rtn.OrderBy(a => a.Path).ToList();
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountLeaf>();
                }
            }

            public async Task<List<RESTData.AccountLeaf>> GetLeafsAsync(SimpleRSAWrapper keys)
            {
                try
                {
                    var rtn = await centralHost.AsyncGetAuthedObject(keys, "/tech/leafs", new List<RESTData.AccountLeaf>());
                    // The async form of GetLeafs, sorted the same way; exceptions, including those
                    // surfacing through the await, give an empty list.
                    return rtn.OrderBy(a => a.Path).ToList();
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountLeaf>();
                }
            }

            public RESTData.SimpleReturn PutMobileShareRequest(RESTData.MobileShareRequest msr)
            {
                // ClientGuid stays changed on the instance after this call, so later requests
                // carry the request's guid.
                centralHost.ClientGuid = msr.ClientGuid.ToString(); // We have to set the client guid here so the host knows what public key to use for encryption.

                // A plain, unsigned Put, so this call needs no keys.
                string responseStr = centralHost.Put("/tech/mobilesharerequest", new StringContent(JSON.Serialize(msr), Encoding.UTF8, "application/json"));
                return centralHost.Deserialize(responseStr, new RESTData.SimpleDefault("PutMobileShareRequest failed to get a response."));
            }

            public RESTData.MobileShareRequest GetMobileShareRequest(SimpleRSAWrapper keys)
            {
                // Signed GET; an empty MobileShareRequest is the value passed for an unreadable
                // reply.
                return centralHost.GetAuthedObject(keys, "/tech/mobilesharerequest", new RESTData.MobileShareRequest());
            }

            public RESTData.SimpleReturn PutMobileShareResponse(RESTData.MobileShareResponse msr, SimpleRSAWrapper keys)
            {
                // The response object is serialized and signed as the request body.
                return centralHost.PutAuthedObject(keys, "/tech/mobileshareresponse", msr, new RESTData.SimpleDefault("PutMobileShareResponse failed to get a response."));
            }

            public RESTData.MobileShareResponse GetMobileShareResponse(string MSRName)
            {
                // MSRName is only present for this request. If the Get throws, the Remove never
                // runs and the header is left in place; Set replaces it on the next try.
                centralHost.nvc.Set("MSRName", MSRName);
                var returnValue = centralHost.GetObjectUnsigned("/tech/mobileshareresponse", new RESTData.MobileShareResponse());
                centralHost.nvc.Remove("MSRName");
                return returnValue;
            }

            public RESTData.SimpleReturn GetAllowMFAReset(SimpleRSAWrapper keys)
            {
                // Signed GET with no body, so the signature covers the time and path.
                return centralHost.GetAuthedObject(keys, "/tech/mfareset", new RESTData.SimpleDefault("GetAllowMFAReset request failed to get a response."));
            }

            public RESTData.SimpleReturn PostMFASet(SimpleRSAWrapper keys)
            {
                // Issued as a signed GET, like GetAllowMFAReset.
                return centralHost.GetAuthedObject(keys, "/tech/mfaset", new RESTData.SimpleDefault("PostMFASet request failed to get a response."));
            }

            public RESTData.SimpleReturn ForcePasswordRotation(SimpleRSAWrapper keys, int DomainId)
            {
                // Issued as a signed GET with the domain id in the path.
                return centralHost.GetAuthedObject(keys, $"/tech/forcepasswordrotation/{DomainId}", new RESTData.SimpleDefault("PostForcePasswordRotation request failed to get a response."));
            }

            public RESTData.SimpleReturn PostOneTimeShare(SimpleRSAWrapper keys, string username, string password, string secondfactor, string shareToUserName, string credentialType, string credentialName, string description, Guid credentialGuid)
            {
                // grab the keys we are supposed to use
                string CHPublicKeyForOneTimeShare = centralHost.Get("/tech/onetimesharekey");
                // The raw text of an unsigned Get is used directly as the public key.
                RSA OneTimeShareKey = new RSA() { PublicKey = CHPublicKeyForOneTimeShare };
                // create the shared data object
                RESTData.OneTimeShare ots = new RESTData.OneTimeShare()
                {
                    CredentialGuid = credentialGuid,
                    CredentialName = credentialName,
                    CredentialType = credentialType,
                    LocalEncryptedPassword = OneTimeShareKey.EncryptS(password),
                    LocalEncryptedSecondFactor = OneTimeShareKey.EncryptS(secondfactor),
                    LocalEncryptedUserName = OneTimeShareKey.EncryptS(username),
                    Description = description,
                    ShareToUserName = shareToUserName
                };
                // Only the user name, password and second factor are encrypted; the name, type,
                // description, target user and guid are sent as plain JSON fields.
                string jsonInnerContent = JSON.Serialize(ots);
                HttpContent content = new StringContent(jsonInnerContent, System.Text.Encoding.UTF8, "application/json");
                // The signature of the JSON text goes only on the content header, and it is sent
                // with a plain Put, so this method sets no Signature or Time in nvc.
                content.Headers.Add("Signature", keys.Sign(jsonInnerContent));
                return centralHost.Deserialize(centralHost.Put("/tech/onetimeshare", content), new RESTData.SimpleDefault("PostOneTimeShare failed to get a response."));
            }
        }

        public class Release
        {
            private CentralHost centralHost;

            public Release(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            public RESTData.ReleaseInformation GetLatestVersion(string product, string platform, string stability)
            {
                // Each value is checked before it becomes a path segment, in this order: platform,
                // product, stability. The first invalid one throws, with the value included in the
                // message.
                if (!Consts.ReleasePlatform.Valid(platform))
                {
                    throw new Exception("Invalid platform (" + platform + ")");
                }
                if (!Consts.ReleaseProduct.Valid(product))
                {
                    throw new Exception("Invalid product (" + product + ")");
                }
                if (!Consts.ReleaseStability.Valid(stability))
                {
                    throw new Exception("Invalid stability (" + stability + ")");
                }
                string responseStr = centralHost.Get($"/release/{product}/{platform}/{stability}");
                // An empty ReleaseInformation is passed to Deserialize along with the response
                // text.
                return centralHost.Deserialize(responseStr, new RESTData.ReleaseInformation());
            }

            public void DownloadFile(string fileUrl, string destinationPath)
            {
                // A fresh HttpClient per download, blocking on Result for the response and the
                // stream.
                using (var httpClient = new HttpClient())
                {
                    using (var response = httpClient.GetAsync(fileUrl).Result)
                    {
                        // A non-success status throws before the file is opened, so a failed
                        // download neither creates nor truncates the destination.
                        response.EnsureSuccessStatusCode();

                        // FileMode.Create overwrites an existing file, and FileShare.None keeps
                        // other handles out while writing.
                        using (var contentStream = response.Content.ReadAsStreamAsync().Result)
                        using (var fileStream = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            contentStream.CopyTo(fileStream);
                        }
                    }
                }
            }
        }

        public class Login
        {
            private CentralHost centralHost;

            public Login(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            public List<RESTData.AccountInfoRequest> GetRequestList(SimpleRSAWrapper keys)
            {
                try
                {
                    // Any exception yields an empty list, so a failure looks the same as having no
                    // pending requests.
                    return centralHost.GetAuthedObject(keys, "/login/account/info/requests", new List<RESTData.AccountInfoRequest>());
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountInfoRequest>();
                }
            }

            public async Task<List<RESTData.AccountInfoRequest>> GetRequestListAsync(SimpleRSAWrapper keys)
            {
                try
                {
                    // Async form with the same rule: exceptions become an empty list.
                    return await centralHost.AsyncGetAuthedObject(keys, "/login/account/info/requests", new List<RESTData.AccountInfoRequest>());
                }
                catch (Exception)
                {
                    return new List<RESTData.AccountInfoRequest>();
                }
            }

            public RESTData.SimpleReturn PutRequestReply(SimpleRSAWrapper keys, RESTData.AccountInfoRequest request)
            {
                try
                {
                    // The request object is serialized and signed as the body; an unreadable reply
                    // gives the SimpleFailure passed here.
                    return centralHost.PutAuthedObject(keys, "/login/account/info/response", request, new RESTData.SimpleFailure("PutRequestReply failed to get a response."));
                }
                catch (Exception ex)
                {
                    // Host errors are logged at Error level rather than thrown, and control falls
                    // through to the failure return below.
                    LoggingFunction?.Invoke($"Host returned an error while handling this account request: '{ex.Message}'.", BasicLogger.LogLevels.Error);
                }
                // Reached only after an exception, and returns a failure object with the same
                // message as the unreadable-reply case.
                return new RESTData.SimpleFailure("PutRequestReply failed to get a response.");
            }
        }
    }
}
