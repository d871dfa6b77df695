/*
 * Connects one client to the central host and provides the signing steps that the other parts of
 * this partial class build on. The constructor resolves the host address from the client guid. It
 * stores ClientGuid, TechPublicKey and the client version in nvc, then creates the Tech, Vault,
 * Release and Login helpers, each bound to this instance. Signed requests depend on GetTime, which
 * reads the host clock once and then advances that value with the local clock. SignTheTime or
 * SignData put a Signature into nvc before a request, and RemoveSignature takes it out again
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Telreria.TechClient
{
    public partial class CentralHost : RESTClient
    {
        public Tech tech;
        public Vault vault;
        public Release release;
        public Login login;

        public string ClientGuid
        {
            // Returns an empty string rather than null when the value was never set, so callers
            // can compare or concatenate without a null check.
            get { return nvc.Get("ClientGuid") ?? ""; }
            set
            {
                // The old entry is removed before adding so that the key ends up holding only the
                // new value; the same pattern is used for every nvc value set in this class.
                nvc.Remove("ClientGuid");
                nvc.Add("ClientGuid", value);
            }
        }

        public string TechPublicKey
        {
            get { return nvc.Get("TechPublicKey") ?? ""; }
            set
            {
                nvc.Remove("TechPublicKey");
                nvc.Add("TechPublicKey", value);
            }
        }

        /// <summary>
        /// CH_Time is the host time read on the first GetTime call, and DS_Time is the local time
        /// at that same moment; MinValue means the host has not been asked yet.
        /// </summary>
        private DateTime CH_Time = DateTime.MinValue;
        private DateTime DS_Time = DateTime.MinValue;

        public CentralHost(string clientGuid, string techPublicKey = "", Action<string, BasicLogger.LogLevels> loggingFunction = null) : base(true)
        {
            if (loggingFunction != null)
            {
                // The function is assigned through the RESTClient type, so it replaces the logger
                // for every client that logs through that member, not just this instance.
                RESTClient.LoggingFunction = loggingFunction;
            }
            string address = GetHostAddress(clientGuid, "");
            Setup(address, 30);
            // The guid is stored upper-cased whatever case the caller used, while the address
            // lookup above receives it exactly as passed.
            ClientGuid = clientGuid.ToUpper();
            TechPublicKey = techPublicKey;
            nvc.Add("TechClientVersion", Consts.Version);
            tech = new Tech(this);
            vault = new Vault(this);
            release = new Release(this);
            login = new Login(this);
        }

        // Simple checks that the ClientGuid is a guid and that the host has some information associated with the ClientGuid
        // Note that this bypasses the CentralHost signature checks. These can not be used until the keys are loaded.
        // The exception is a good way to see what is wrong.
        public static bool VerifyClientGuid(string ClientGuid)
        {
            // Check the string is formatted in the Guid format
            Guid testGuid;
            // Both checks throw rather than return false, so a call that returns normally always
            // returns true, and the exception message tells which check failed.
            if (!Guid.TryParse(ClientGuid, out testGuid))
            {
                throw new Exception("Bad Format");
            }

            // Then check the host is in the management database.
            RESTClient rc = new RESTClient(Consts.CentralHostAddress, 30);
            // A new client on the fixed central address sends only the guid, with no signature
            // values, because the static method has no instance state to draw on.
            rc.nvc.Add("ClientGuid", ClientGuid);
            string returnStr = rc.Get("/management/host/clientguid");
            if (returnStr == "")
            {
                throw new Exception("No Host for ClientGuid");
            }

            return true;
        }

        public string GetTimeStr()
        {
            return GetTime().ToString("yyyy - MM - dd HH:mm:ss");
        }

        public DateTime GetTime()
        {
            // The host clock is fetched only on the first call, and later calls add the local time
            // elapsed since then. For example, if the host says 10:00:00 when the local clock
            // reads 09:58:30, a call 15 seconds later returns 10:00:15. If parsing fails, the
            // local time is cached instead and the host is never asked again.
            if (CH_Time == DateTime.MinValue)
            {
                DateTime t;
                if (DateTime.TryParse(Get("/management/time"), out t))
                {
                    CH_Time = t;
                }
                else
                {
                    CH_Time = System.DateTime.Now;
                }
                DS_Time = System.DateTime.Now;
                return CH_Time;
            }
            else
            {
                var diff = System.DateTime.Now - DS_Time;
                return CH_Time + diff;
            }
        }

        public void SignTheTime(string endpoint, SimpleRSAWrapper keys)
        {
            string time = GetTimeStr();
            // The signed text is the time, " *** " and the lower-cased endpoint, so "/Tech/Leafs"
            // is signed as "<time> *** /tech/leafs". This ties the signature to both the moment
            // and the path, and the time travels beside it as Time.
            string signature = keys.Sign(time + " *** " + endpoint.ToLower());

            nvc.Remove("Signature");
            nvc.Add("Signature", signature);
            nvc.Remove("Time");
            nvc.Add("Time", time);
        }

        public void SignData(string data, SimpleRSAWrapper keys, HttpContent content)
        {
            string time = GetTimeStr();
            string signature = keys.Sign(data);

            // The body signature goes both on the content headers and into nvc. No Time value is
            // set on this path, so the signature covers only the exact JSON text.
            if (content != null) content.Headers.Add("Signature", signature);
            nvc.Remove("Signature");
            nvc.Add("Signature", signature);
        }

        public void RemoveSignature()
        {
            nvc.Remove("Signature");
            nvc.Remove("Time");
        }

        public List<RESTData.AccountInfo> GetManagedAccountInfoList(string techPublicKey, SimpleRSAWrapper keys)
        {
            // TechPublicKey is written into nvc before the signed call so that it accompanies the
            // request, and it stays set on the instance afterwards.
            TechPublicKey = techPublicKey;
            ClearLastException();
            var accounts = tech.GetAccountInfoList(keys);
            ThrowIfLastException();
            return accounts;
        }

        public List<RESTData.TechPassword> GetTechPasswordList(string techPublicKey, SimpleRSAWrapper keys)
        {
            // Same order as GetManagedAccountInfoList: set the key, clear any old recorded error,
            // fetch, then rethrow anything recorded during the fetch.
            TechPublicKey = techPublicKey;
            ClearLastException();
            var techPasswords = tech.GetTechPasswordList(keys);
            ThrowIfLastException();
            return techPasswords;
        }
    }
}
