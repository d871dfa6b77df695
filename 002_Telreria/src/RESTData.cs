/*
 * Plain data classes hold the records that move between the host, agents and clients: techs,
 * rights, agent domains, their groups and the links between them, plus elevation requests, vault
 * credentials, reports and call results. The tech, right and domain classes, their group classes
 * and the two group-link classes compare by their integer id alone, so collections treat two
 * copies with the same id as one. Report rows pair a static CSVHeaders string with a CSVUnescaped
 * list built in the same column order. The SimpleReturn family carries success or failure
 * outcomes, and PagedResult derives its paging flags from Offset, Limit and Total. The few methods
 * here read only their own object's fields, the clock or a Random, so they can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Telreria
{
    public class RESTData
    {
        /// <summary>
        /// A named set of techs whose identity is its TechGroupId; the Tech objects in Members
        /// compare by their own TechId in the same way.
        /// </summary>
        public class TechGroup
        {
            public int TechGroupId;
            public Guid TechGroupGuid;
            public string Name = "";
            public bool UsedInTriplet; // don't send this back
            public List<Tech> Members = new List<Tech>();

            /// <summary>
            /// Two groups match when their ids match, whatever their Name or Members hold. Any
            /// other object falls through to reference equality, so null or a different type gives
            /// false. Two new groups that both still have id 0 compare equal.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is TechGroup other)
                {
                    return TechGroupId == other.TechGroupId;
                }

                return base.Equals(obj);
            }


            /// <summary>
            /// The hash is the id itself, which keeps it consistent with Equals. For example, two
            /// instances with id 7 count once in a HashSet.
            /// </summary>
            public override int GetHashCode()
            {
                return TechGroupId;
            }
        }
        /// <summary>
        /// Carries the member agents both as Domain objects and as a separate list of ids; nothing
        /// in this class keeps the two lists in step.
        /// </summary>
        public class DomainGroup
        {
            public int DomainGroupId;
            public Guid DomainGroupGuid;
            public int MembersCount;  // Number of machines in the group for collisions in names
            public string Name = "";
            public bool UsedInTriplet; // don't send this back
            public List<Domain> Members = new List<Domain>();
            public List<int> MemberIds = new List<int>();

            /// <summary>
            /// Only DomainGroupId decides equality; MembersCount, Members and MemberIds are not
            /// compared.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is DomainGroup other)
                {
                    return DomainGroupId == other.DomainGroupId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return DomainGroupId;
            }
        }


        /// <summary>
        /// One grantable right, tied to an AD group name and an account type code that is resolved
        /// through the shared description table.
        /// </summary>
        public class Right
        {
            public int RightId;
            public Guid RightGuid;
            public string ADGroupName = "";
            public string Description = "";
            public string AccountType = "";
            public List<string> Groups = new List<string>();

            /// <summary>
            /// Rights are equal by RightId alone, so a renamed copy of the same right still
            /// matches.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is Right other)
                {
                    return RightId == other.RightId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return RightId;
            }

            /// <summary>
            /// A null AccountType is looked up as the empty string. Unlike
            /// Domain.AccountTypeDescription there is no ContainsKey check and no "Unknown"
            /// fallback here, so the table's behaviour for an absent key decides the result.
            /// </summary>
            public string TypeDescription => Consts.AccountType.AccountTypeDescriptions[AccountType ?? ""];
        }

        /// <summary>
        /// A named set of rights that is linked to tech and domain groups through a triplet.
        /// </summary>
        public class RightGroup
        {
            public int RightGroupId;
            public Guid RightGroupGuid;
            public string Name = "";
            public string Description = "";
            public bool UsedInTriplet; // don't send this back
            public List<Right> Members = new List<Right>();

            /// <summary>
            /// Equality and hashing use RightGroupId only, matching the other group classes.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is RightGroup other)
                {
                    return RightGroupId == other.RightGroupId;
                }

                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return RightGroupId;
            }
        }

        /// <summary>
        /// A tech account as exchanged with the host; equality rests on TechId, not on Name or
        /// Email.
        /// </summary>
        public class Tech
        {
            public int TechId;

            public DateTime LastUpdated;  // time changed made, to be ignored on changes but nice for CSV to see which techs haven't connected lately

            public Guid TechGuid;
            public string Name = "";
            public string FirstName = "";
            public string LastName = "";
            public string Email = "";
            public string Phone = "";
            public string PublicKey = "";
            public string Status = "";
            public string AccountStatus = "";
            public string RequestedStatus = "";
            public List<string> ADGroups = new List<string>(); // AD Groups of the tech per what the manager entered. They must still expand into right groups.
            public List<string> Groups = new List<string>();
            /// <summary>
            /// One entry per client version the tech has used, each carrying the time of its last
            /// contact.
            /// </summary>
            public List<TechClientVersion> TechClientVersions = new List<TechClientVersion>();
            public List<TechOption> TechOptions = new List<TechOption>();
            public bool ForcePasswordRotation;

            public string CompanyName = "";
            public int? CompanyId;
            public bool AllowMFAReset;
            /// <summary>
            /// VaultUser and ManagedUser start as true while the other flags start as false, so a
            /// Tech built without setting them counts as both a vault user and a managed user.
            /// </summary>
            public bool VaultUser = true;
            public bool ManagedUser = true;
            public string UserNameAddon = "";

            /// <summary>
            /// Techs match on TechId alone, so a list Contains or Remove finds a tech by id even
            /// when other fields differ.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is Tech other)
                {
                    return TechId == other.TechId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return TechId;
            }
            /// <summary>
            /// Gives the name and status joined by a colon; Name "tech1" with Status "Active"
            /// yields "tech1:Active".
            /// </summary>
            public override string ToString() { return Name + ":" + Status; }
        }

        /// <summary>
        /// An agent machine or domain endpoint with its clocks, account settings and capability
        /// flags; identity is DomainId.
        /// </summary>
        public class Domain
        {
            /// <summary>
            /// The five column names line up one to one with the entries of CSVUnescaped below.
            /// </summary>
            public static string CSVHeaders = "DateTime,Name,FriendlyName,RmmName,MachineName";

            public int DomainId;
            public Guid DomainGuid;
            public DateTime MachineDateTime;
            public DateTime CentralHostDateTime;
            public string CentralHostDateTimeString = "";

            /// <summary>
            /// Yields "Unknown" when AccountType is null or is not a key of the description table;
            /// otherwise yields the mapped description.
            /// </summary>
            public string AccountTypeDescription => (AccountType != null && Consts.AccountType.AccountTypeDescriptions.ContainsKey(AccountType)) ? Consts.AccountType.AccountTypeDescriptions[AccountType ?? ""] : "Unknown";
            /// <summary>
            /// Same guarded lookup for AgentType, again falling back to "Unknown" for a null or
            /// unlisted code.
            /// </summary>
            public string AgentTypeDescription => (AgentType != null && Consts.AgentType.AgentTypeDescriptions.ContainsKey(AgentType)) ? Consts.AgentType.AgentTypeDescriptions[AgentType ?? ""] : "Unknown";
            public string FriendlyName { get; set; } = "";
            public string RmmName { get; set; } = "";
            public string Name { get; set; } = "";
            public string Status { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string AccountType="";
            /// <summary>
            /// Starts at the Managed agent type constant rather than an empty string.
            /// </summary>
            public string AgentType = Consts.AgentType.Managed;
            public List<Machine> Machines = new List<Machine>();
            public string Version = ""; // The version of the TechID software returned, if present.
            public string OU = "";
            public string UserName { get; set; } = "";
            public string DisplayName = "";
            public string AccountDescription = "";
            public string IPAddress = "";
            public string AccountLeaf = "";
            public string PublicKey = "";
            public List<string> Groups = new List<string>();
            public bool LocalMachineAccounts; // local machine admin accounts
            public int Hour24ToRun;
            public int MinuteToRun;
            public bool CanForcePasswordRotation;
            public bool CanUploadLog;
            public bool CanTechIDElevate;
            public bool IsTechIDElevate; // the TechID controller running the domain is the elevate controlling service
            /// <summary>
            /// PasswordCriteria and DomainOptions have no initializer, so they are null on a new
            /// Domain until assigned.
            /// </summary>
            public RESTData.PasswordCriteria PasswordCriteria;
            public bool IsEnabled;
            public List<DomainOption> DomainOptions;
            public bool LogRequest;

            /// <summary>
            /// Builds a new list on each read, in CSVHeaders order. The DateTime column comes from
            /// CentralHostDateTimeString, not from CentralHostDateTime, so it stays empty unless
            /// the string is filled first. Values are returned as stored, with no CSV quoting
            /// applied here.
            /// </summary>
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        CentralHostDateTimeString,
                        Name,
                        FriendlyName,
                        RmmName,
                        MachineName
                    };
                }
            }

            /// <summary>
            /// Only DomainId is compared; machines, groups and options play no part.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is Domain other)
                {
                    return DomainId == other.DomainId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return DomainId;
            }
        }


        // Tie groups together, making a "triplet" entity
        // Some rights groups and machine types should never work together.
        public class TechGroupRightGroupDomainGroup
        {
            /// <summary>
            /// The three groups are tied together here; equality and hashing use only this id.
            /// </summary>
            public int TechGroupRightGroupDomainGroupId;
            public Guid TripletGuid;
            public string Name = "";
            public string Description = "";
            /// <summary>
            /// None of the three group references has an initializer, so each is null until set.
            /// </summary>
            public DomainGroup domaingroup;
            public TechGroup techgroup;
            public RightGroup rightgroup;
            public DateTime? expiration;

            /// <summary>
            /// Two triplets with the same id match even if they point at different groups.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is TechGroupRightGroupDomainGroup other)
                {
                    return TechGroupRightGroupDomainGroupId == other.TechGroupRightGroupDomainGroupId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return TechGroupRightGroupDomainGroupId;
            }
        };

        /// <summary>
        /// Links a tech group to a domain group with no right group, and its identity is
        /// ElevateTechGroupDomainGroupId.
        /// </summary>
        public class ElevateTechGroupDomainGroup
        {
            public int ElevateTechGroupDomainGroupId;
            public Guid ElevateTechGroupDomainGroupGuid;
            public string Name = "";
            public string Description = "";
            public DomainGroup domaingroup;
            public TechGroup techgroup;
            public DateTime? expiration;


            /// <summary>
            /// Equality again rests on the integer id alone.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is ElevateTechGroupDomainGroup other)
                {
                    return ElevateTechGroupDomainGroupId == other.ElevateTechGroupDomainGroupId;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return ElevateTechGroupDomainGroupId;
            }
        };
        /// <summary>
        /// A request to elevate a program on an agent, carrying the executable details, the
        /// requesting user and the status of the request.
        /// </summary>
        public class ElevateRequest
        {
            public int ElevateRequestId;
            public DateTime RequestCentralHostDateTime { get; set; }

            /// <summary>
            /// Function to get the time since the request was made, friendly years,
            /// months, weeks, days, hours, or minutes.
            /// </summary>
            public string TimeSince(DateTime now)
            {
                // The span is measured from the request time to the caller's now. Both times
                // should be on the same clock basis, or the result shifts by the offset between
                // them.
                TimeSpan span = now - RequestCentralHostDateTime;
                if (span.TotalDays < 0)
                {
                    // Any negative span, even a fraction of a minute, ends up here.
                    return "in the future";
                }
                else if (span.TotalDays > 30)
                {
                    // Spans over 30 days give no number at all.
                    return "too long";
                }
                else if (span.TotalDays > 1)
                {
                    // Rounds to whole days; 3.4 days gives "3 days". Exactly 30.0 days is not over
                    // 30, so it lands here as "30 days".
                    return span.TotalDays.ToString("0") + " day" + ((span.TotalDays > 2) ? "s" : "");
                }
                else if (span.TotalHours > 1)
                {
                    // Exactly one day is not over 1, so it falls to this branch and gives "24
                    // hours".
                    return span.TotalHours.ToString("0") + " hour" + ((span.TotalHours > 2) ? "s" : "");
                }
                else
                {
                    // Short spans are counted in minutes; 45 minutes gives "45 minutes".
                    return span.TotalMinutes.ToString("0") + " minute" + ((span.TotalMinutes > 2) ? "s" : "");
                }
            }
            public string Reason = "";
            public string ExePath = "";
            public string ExeArgs = "";
            public string ExeHash = "";
            public string ExeCert = "";
            public string ExeCertTrust = "";
            public Domain Domain;

            public bool CheckOnly;  // Whether this is a check only request, just return the status,

            public string UserName = "";
            public string MachineName = "";
            public string IPAddress = "";
            /// <summary>
            /// Each new request starts at the initial status constant.
            /// </summary>
            public string Status = Consts.ElevateRequestStatus.initial;
            // When they get an auth, let's have more fields
            public string AdminUserName = "";
            public string AdminPassword = "";
            public string Message = "";   // Can have a message on it
            public string RawConsentBuffer = "";
        }
        /// <summary>
        /// Keeps a processed elevation request together with who handled it and how long it took.
        /// Status has no initializer, so it is null on a new archive record, unlike ElevateRequest.
        /// </summary>
        public class ElevateRequestArchive
        {
            public int ElevateRequestArchiveId;
            public int ElevateRequestId;
            public string Reason = "";
            public string ExePath = "";
            public string ExeArgs = "";
            public string ExeHash = "";
            public string ExeCert = "";
            public string ExeCertTrust = "";

            public Domain Domain;
            public DateTime RequestCentralHostDateTime { get; set; }
            public string UserName = "";
            public string MachineName = "";
            public string IPAddress = "";

            public string Status;
            public int ApproveElevateAutoResponseId;
            public int DenyElevateAutoResponseId;
            public int ProcessedTechId;
            public string ProcessedTechName;
            public Guid ProcessedTechGuid;
            public string ProcessedManagerEmail;
            public DateTime ProcessedCentralHostDateTime { get; set; }
            /// <summary>
            /// Processing time is stored in whole seconds as a long.
            /// </summary>
            public long ProcessTimeSeconds { get; set; }

            public bool AutoRespoonse;
        }



        /// <summary>
        /// A stored rule that matches elevation requests by executable, user, machine and address;
        /// Approve chooses whether a match is allowed or refused.
        /// </summary>
        public class ElevateAutoResponse
        {
            public int ElevateAutoResponseId;

            public string ExePath = "";
            public string ExeArgs = "";
            public string ExeHash = "";
            public string ExeCert = "";
            public string ExeCertTrust = "";
            public Domain Domain;
            public bool Approve;   // Do I approve, or not

            public string UserName = "";
            public string MachineName = "";
            public string IPAddress = "";
            public string Style = "";
        }


        /// <summary>
        /// Reports when the last change happened, taken against the local clock at construction
        /// time.
        /// </summary>
        public class LastChangeResult
        {
            public DateTime TechIDHostLastChangeDateTime;
            public DateTime TechIDHostDateTime;
            public int MinutesSinceLastChange;

            /// <summary>
            /// Both times use local DateTime.Now, so the stored host time is the moment this object
            /// was built.
            /// </summary>
            public LastChangeResult(DateTime LastChange)
            {
                TechIDHostLastChangeDateTime = LastChange;
                TechIDHostDateTime = DateTime.Now;
                // The cast truncates toward zero, so 59.9 minutes becomes 59. A LastChange in the
                // future gives a negative count.
                MinutesSinceLastChange = (int)(TechIDHostDateTime - TechIDHostLastChangeDateTime).TotalMinutes;
            }

            /// <summary>
            /// With no argument, the last change is taken as two days ago, giving 2880 minutes, or
            /// 2879 if the clock ticks between the two DateTime.Now reads.
            /// </summary>
            public LastChangeResult() : this(DateTime.Now.AddDays(-2))
            {
            }
        }

        /// <summary>
        /// A generic call outcome: Success holds the result, Error and Id hold codes, and Data
        /// holds any payload.
        /// </summary>
        public class SimpleReturn
        {
            public bool Success;
            public int Error;
            public int Id;
            public string Status = ""; // what state are we in?
            public string Message = "";
            public string Data = ""; // if we are a success, what data was returned?

            /// <summary>
            /// Sets Success, Status and Message and leaves Error, Id and Data alone. It returns the
            /// same instance, so calls can be chained, as in return new
            /// SimpleReturn().SetSuccess().
            /// </summary>
            public SimpleReturn SetSuccess()
            {
                Success = true;
                Status = Message = "Success";

                return this;
            }

        }

        /// <summary>
        /// Status keeps its default empty string here; only SetSuccess writes "Success" into
        /// Status.
        /// </summary>
        public class SimpleSuccess : SimpleReturn
        {
            public SimpleSuccess(string message="Success", string data="")
            {
                Success = true;
                Message = message;
                Data = data;
            }
        }


        /// <summary>
        /// Always sets Success to false and Status to "Fail"; only the Message varies.
        /// </summary>
        public class SimpleFailure : SimpleReturn
        {
            public SimpleFailure(string message="Fail")
            {
                Success = false;
                Status = "Fail";
                Message = message;
            }
        }

        /// <summary>
        /// A failure whose message is "Default" unless one is given.
        /// </summary>
        public class SimpleDefault : SimpleFailure
        {
            public SimpleDefault() : base("Default") { }
            public SimpleDefault(string defaultMessage) : base(defaultMessage) { }
        }

        /// <summary>
        /// One page of items plus the numbers needed to page through the rest.
        /// </summary>
        public class PagedResult<T>
        {
            public List<T> Items { get; set; } = new();
            public int Offset { get; set; } = 0;
            public int Limit { get; set; } = Consts.DefaultPageSize;

            public int Total { get; set; }

            /// <summary>
            /// With Offset 10, Limit 10 and Total 25, 20 is less than 25, so HasMore is true. At
            /// Offset 20 it becomes 30 against 25, so HasMore is false.
            /// </summary>
            public bool HasMore => Offset + Limit < Total;
            /// <summary>
            /// True on any page after the first, judged by Offset alone.
            /// </summary>
            public bool HasPrevious => Offset > 0;
            /// <summary>
            /// Reads Total, not Items.Count, so a page past the end can be empty while IsEmpty is
            /// false.
            /// </summary>
            public bool IsEmpty => Total == 0;
            /// <summary>
            /// Total 25 with Limit 10 gives Ceiling(2.5) = 3 pages. A zero Total or a zero Limit
            /// reports 1 page instead of 0 or a division by zero.
            /// </summary>
            public int TotalPages => Total == 0 || Limit == 0 ? 1 : (int)Math.Ceiling(Total / (double)Limit);
            /// <summary>
            /// Uses integer division, so Offset 20 with Limit 10 gives page 3, and Offset 15 gives
            /// page 2. A zero Limit yields page 1.
            /// </summary>
            public int CurrentPage => Limit == 0 ? 1 : Offset / Limit + 1;
        }
        /// <summary>
        /// Collects the techs, rights, domains, their groups and the triplets behind a
        /// tech-right-domain report, together with the offsets of the requested slice.
        /// </summary>
        public class TechRightDomainReportOptions
        {
            // Offsets
            public int StartOffset;
            /// <summary>
            /// End of the requested slice, paired with StartOffset; TotalCount holds the size of
            /// the full result.
            /// </summary>
            public int EndOffset;

            // Count of all the results
            public int TotalCount;

            public List<Tech> Techs = new List<Tech>();
            public List<Right> Rights = new List<Right>();
            public List<Domain> Domains = new List<Domain>();
            public List<TechGroup> TechGroups = new List<TechGroup>();
            public List<RightGroup> RightGroups = new List<RightGroup>();
            public List<DomainGroup> DomainGroups = new List<DomainGroup>();
            public List<TechGroupRightGroupDomainGroup> TechGroupRightGroupDomainGroups = new List<TechGroupRightGroupDomainGroup>();
        }
        /// <summary>
        /// A company record with its techs; Tech.CompanyId is nullable, so a tech need not belong
        /// to one.
        /// </summary>
        public class Company
        {
            public int CompanyId;
            public Guid CompanyGuid;
            public string Name = "";
            public string Description = "";
            public string PhoneNumber = "";
            public List<Tech> Techs = new List<Tech>();
        }

        /// <summary>
        /// A named setting on a tech, stored as a string, with its source and the host time it was
        /// set.
        /// </summary>
        public class TechOption
        {
            public string Name = "";
            public string Value = "";
            public string SetFrom = "";
            public DateTime CentralHostDateTime;
        }
        /// <summary>
        /// The last time a tech's client reported a given version string.
        /// </summary>
        public class TechClientVersion
        {
            public string Version = "";
            public DateTime LastContact;
        }

        // Anymore, this is really a "join" of things needed to show an account to a tech.  E.g., 
        // some tech could have multiple accounts on a machine.  Presume each account is mapped
        // to a different right, and the rights could be overlapping. We should return two account info
        // records to communicate those two changes.
        //
        // THe caller should get in its database who has  such an account on their machine and should send back
        // "DeleteMissingAccountRequest" to the host to ensure that was all removed, if there are changes
        // and this caller had the account.
        //
        // We can't treat it as an update if the overlap is removed, so we need to know the domain account
        // id of the old guy to communicate it as correct.
        public class AccountInfo
        {
            public string TechName = "";
            public int AccountId;
            public int TechId;
            public Guid TechGuid;
            public Guid DomainGuid;
            public int DomainId;
            public string DomainName = "";
            public string MachineName = "";
            public string FriendlyName = "";
            public string RmmName = "";
            /// <summary>
            /// Credentials travel only in encrypted string form; this class holds no plaintext user
            /// name or password.
            /// </summary>
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public string AccountType = "";
            public bool LocalMachineAccount;
            public bool Error;
            public string Status = "";  // Disabled or not)
            public bool IsHidden;
            public string AgentType = Consts.AgentType.Managed;
            public string AccountLeaf = "";
            /// <summary>
            /// ForcePasswordRotationRequest marks a requested rotation, and
            /// CanForcePasswordRotationRequest carries whether rotation may be forced for this
            /// account.
            /// </summary>
            public bool ForcePasswordRotationRequest;
            public bool CanForcePasswordRotationRequest;
            public DateTime CreatedDateTime;
            public DateTime DisablingDateTime;
        }

        public class AccountInfoRequest
        {
            public Domain Domain;
            public Domain ToDomain;
            public DateTime RequestCentralHostDateTime { get; set; }
            public string RequestPublicKey = "";
            public string EncryptedUserName = "";
            public string EncryptedPassword = "";
            public string Status = "";
        }

        /// <summary>
        /// A retired account's encrypted credentials, kept with both its creation time and its
        /// archive time.
        /// </summary>
        public class ArchiveAccountInfo
        {
            public int TechId;
            public Guid DomainGuid;
            public string DomainName = "";
            public string MachineName = "";
            public string FriendlyName = "";
            public string RmmName = "";
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public bool LocalMachineAccount;
            public bool Error;
            public DateTime ArchivedDateTime;
            public DateTime CreatedDateTime;
        }

        public class JITAccountRequestInfo
        {
            public int JITAccountRequestId;
            public Guid DomainGuid;
            public string Username = "";
            public DateTime EnableCentralHostDateTime;
            public DateTime DisableCentralHostDateTime;
            public DateTime CentralHostDateTime;

            /// <summary>
            /// Both comparisons are strict, so a CentralHostDateTime equal to the enable or disable
            /// time counts as inactive.
            /// </summary>
            public bool Active => (EnableCentralHostDateTime < CentralHostDateTime && CentralHostDateTime < DisableCentralHostDateTime);
        }

        // Site-to-site link definitions
        public class DomainLink
        {
            /// <summary>
            /// Each end of the link is named both by Guid and by integer id.
            /// </summary>
            public Guid FromDomainGuid;
            public Guid ToDomainGuid;
            public int FromDomainId;
            public int ToDomainId;
        }

        // TechIDController domain calls
        public class DomainCall
        {
            /// <summary>
            /// A URL the controller calls, with the number of minutes between calls.
            /// </summary>
            public int DomainCallId;
            public int MinutesBetween;
            public string URL = "";
        }

        // TechIDController Azure Primary Agent
        public class AzurePrimaryAgent
        {
            /// <summary>
            /// The primary agent's base URL, public key and type code.
            /// </summary>
            public int PrimaryAgentId;
            public string BaseCallURL = "";
            public string PublicKey = "";
            public string Type = "";
        }
        /// <summary>
        /// One status report from an agent, holding machine and host times in both DateTime and
        /// string forms.
        /// </summary>
        public class DomainStatus
        {
            public DateTime MachineDateTime;
            public DateTime CentralHostDateTime;
            public string CentralHostDateTimeString = "";
            public string MachineDateTimeString = "";
            /// <summary>
            /// These four column names map to the four CSVUnescaped entries in the same order.
            /// </summary>
            public static string CSVHeaders = "CentralHost DateTime,Machine DateTime,IP Address,Status";
            public string IPAddress = "";
            public string Status = "";
            public bool IsError;

            /// <summary>
            /// The CSV takes the string forms of the two times, so they must be filled in for the
            /// time columns to show values.
            /// </summary>
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        CentralHostDateTimeString,
                        MachineDateTimeString,
                        IPAddress,
                        Status
                    };
                }
            }
        }
        /// <summary>
        /// A named setting on an agent, with the address and source it came from and the time on
        /// each clock.
        /// </summary>
        public class DomainOption
        {
            public string Name = "";
            public string Value = "";
            public string IPAddress = "";
            public string SetFrom = "";
            public DateTime MachineDateTime;
            public DateTime CentralHostDateTime;
        }

        // Custom status reported from activity log
        public class ActivityLogReport
        {
            /// <summary>
            /// Status may hold raw text or a JSON object; ParseHumanReadable pulls a readable line
            /// out of the JSON form.
            /// </summary>
            public string Status = "";
            public DateTime CentralHostDateTime;
            public string CentralHostDateTimeString = "";
            public string User = "";
            public string IPAddress = "";
            public string StatusType = "";
            public string HumanReadable = "";
            public int ClientStatusId;
            /// <summary>
            /// Left null by default, with no type fixed beyond object.
            /// </summary>
            public object JSONParsed = null;

            /// <summary>
            /// Column order: StatusType, User, IPAddress, the time string, HumanReadable, Status.
            /// </summary>
            public static string CSVHeaders = "Type,User,IPAddress,DateTime,HumanReadable,Status";

            /// <summary>
            /// HumanReadable is exported as stored; it is not recomputed from Status here.
            /// </summary>
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        StatusType,
                        User,
                        IPAddress,
                        CentralHostDateTimeString,
                        HumanReadable,
                        Status
                    };
                }
            }
            // Used by REST and the Endpoints
            public static string ParseHumanReadable(ActivityLogReport data)
            {
                // Every failure on the way is caught, so bad input never throws to the caller and
                // falls back to the raw Status.
                try
                {
                    // Status that is not valid JSON, such as "plain text", throws here and is
                    // returned unchanged.
                    object? parsed_status = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(data.Status);

                    // JsonElement is a struct that is boxed into an object, so after a successful
                    // parse this check is always true.
                    if (parsed_status != null)
                    {
                        // TryGetProperty throws when the JSON is not an object, for example an
                        // array or a number; that throw is caught, and the raw Status is returned.
                        if (((System.Text.Json.JsonElement)parsed_status).TryGetProperty("HumanReadable", out System.Text.Json.JsonElement human_readable))
                        {
                            // For Status {"HumanReadable":"Login ok"} this returns "Login ok". A
                            // non-string value throws and falls back to Status, while a JSON null
                            // yields null.
                            return human_readable.GetString();
                        }
                    }
                }
                catch (Exception ex) { }
                // Reached when parsing fails or when the object has no HumanReadable property.
                return data.Status;
            }
        }

        /// <summary>
        /// An id and name pair whose Guid is carried as a string, not as a Guid value.
        /// </summary>
        public class ActivityLogReportIds
        {
            public int Id;
            public string Name = "";
            public string Guid = "";
        }

        /// <summary>
        /// One machine of an agent, with its address list and display names.
        /// </summary>
        public class Machine
        {
            public string MachineName = "";
            public List<string> Addresses = new List<string>();
            public string RmmName = "";
            public string FriendlyName = "";
        }

        /// <summary>
        /// A client tenant summary, with counts of active techs, active agents, defined rights and
        /// global passwords.
        /// </summary>
        public class Client
        {
            public Guid ClientGuid;
            public string Status = "";
            public string Name = "";
            public string Company = "";
            public string UserNameAddon = "";
            public string Host = "";
            public int ActiveTechCount;
            public int ActiveDomainCount;
            public int DefinedRightsCount;
            public int GlobalPasswordCount;
        }



        /// <summary>
        /// Rules for generating a password: Length and WordCount come from the generator's
        /// defaults, and all four character classes are on by default.
        /// </summary>
        public class PasswordCriteria
        {
            public bool IncludeSimilarCharacters;
            public bool IncludeDashes;
            /// <summary>
            /// Length and WordCount are both present, so the same criteria can describe a
            /// character-based password or a word-based one.
            /// </summary>
            public int Length = PasswordGenerator.DefaultLength;
            public int WordCount = PasswordGenerator.DefaultWordCount;
            public bool IncludeSymbols = true;
            public bool IncludeNumbers = true;
            public bool IncludeUpperCase = true;
            public bool IncludeLowerCase = true;
            public string Style = "";
        }

        /// <summary>
        /// A path in the account tree, with the agents, tech credentials and vault credentials
        /// filed under it.
        /// </summary>
        public class AccountLeaf
        {
            public int AccountLeafId;
            public string Path = "";
            public AccountsOnLeaf Accounts = new AccountsOnLeaf();
        }

        /// <summary>
        /// Splits the accounts on one leaf into three lists by kind: agent domains, tech passwords
        /// and vault passwords.
        /// </summary>
        public class AccountsOnLeaf
        {
            public List<Domain> Agent = new List<Domain>();
            public List<TechPassword> Tech = new List<TechPassword>();
            public List<VaultPassword> Vault = new List<VaultPassword>();
        }

        /// <summary>
        /// A report run from StartDateTimeUTC, repeating every RepeatingValue of RepeatingUnit and
        /// sent to EmailAddress.
        /// </summary>
        public class ScheduledReport
        {
            public int ScheduledReportId;
            public string Name = "";
            public string Format = "";
            public string Description = "";
            public string Parameters = "";
            public DateTime StartDateTimeUTC;
            public string RepeatingUnit = "";
            public int RepeatingValue;
            public string EmailAddress = "";
            public string Subject = "";
            public bool AttachReport;
            public bool InlineReport;
        }
        /// <summary>
        /// The window of days since last contact that a no-contact report covers; DaysAgoMin is the
        /// newer edge.
        /// </summary>
        public class ScheduledReportNoContactParameters
        {
            public int DaysAgoMin;
            // Oldest definition.  Doesn't mean we don't have a record from a longer time ago.
            public int DaysAgoMax;
        }

        /// <summary>
        /// Start and End are offsets held as TimeSpan, not fixed dates.
        /// </summary>
        public class ScheduledReportActivityLogParameters
        {
            public TimeSpan Start;
            public TimeSpan End;
        }

        /// <summary>
        /// One tech's access to one vault, with where that access came from and whether the tech
        /// holds the vault key.
        /// </summary>
        public class VaultAccessReport
        {
            public static readonly string SourceVaultDefault = "Vault Default";
            public static readonly string SourceTechOverride = "Tech Override";
            /// <summary>
            /// The two values AccessSource is expected to take, exposed as a list for lookups.
            /// </summary>
            public static readonly List<string> Sources = new()
            {
                SourceVaultDefault,
                SourceTechOverride
            };

            public static string CSVHeaders = "Tech,Vault,Access,AccessSource,HasKey";
            public int TechId;
            /// <summary>
            /// Kept out of System.Text.Json output, so only the fields travel over the wire.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public List<string> CSVUnescaped
            {
                get
                {
                    // Access is passed through the friendly-name mapping, and HasKey becomes "Yes"
                    // or "No", in the column order of CSVHeaders.
                    return new()
                    {
                        TechName,
                        VaultName,
                        Consts.VaultAccess.ToFriendly(Access),
                        AccessSource,
                        HasKey ? "Yes" : "No"
                    };
                }
            }
            public string TechName = "";
            public int VaultId;
            public string VaultName = "";
            public string Access = "";
            public string AccessSource = "";
            public bool HasKey;
        }

        /// <summary>
        /// One tech, right and agent combination produced by a triplet, flattened into names and
        /// ids.
        /// </summary>
        public class TechRightDomainReport
        {
            /// <summary>
            /// Agent maps to DomainName, AgentGroup to DomainGroupName, Triplet to the triplet
            /// name, and AccountType to DomainAccountType. MachineName and the ids are not
            /// exported.
            /// </summary>
            public static string CSVHeaders = "Tech,TechGroup,Right,RightAccountType,RightGroup,Agent,AgentGroup,Triplet,AgentType,AccountType";
            public int TechId;
            public int TechGroupId;
            public int DomainId;
            public int DomainGroupId;
            public int RightId;
            public int RightGroupId;
            public int TechGroupRightGroupDomainGroupId;
            public string TechName = "";
            public string TechGroupName = "";
            public string DomainName = "";
            public string MachineName = "";
            public string DomainGroupName = "";
            public string DomainAccountType = "";
            public string RightName = "";
            public string RightAccountType = "";
            public string RightGroupName = "";
            public string TechGroupRightGroupDomainGroupName = "";
            public string AgentType = Consts.AgentType.Managed;
            /// <summary>
            /// Flags whether the combination is set on the agent; it is not part of the CSV.
            /// </summary>
            public bool SetOnDomain;
            [System.Text.Json.Serialization.JsonIgnore]
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        TechName,
                        TechGroupName,
                        RightName,
                        RightAccountType,
                        RightGroupName,
                        DomainName,
                        DomainGroupName,
                        TechGroupRightGroupDomainGroupName,
                        AgentType,
                        DomainAccountType
                    };
                }
            }
        }
        /// <summary>
        /// Same slicing fields as the tech-right-domain options, minus rights, with elevation links
        /// in place of triplets.
        /// </summary>
        public class TechDomainReportOptions
        {
            // Offsets
            public int StartOffset;
            public int EndOffset;

            // Count of all the results
            public int TotalCount;

            public List<Tech> Techs = new List<Tech>();
            public List<Domain> Domains = new List<Domain>();
            public List<TechGroup> TechGroups = new List<TechGroup>();
            public List<DomainGroup> DomainGroups = new List<DomainGroup>();
            /// <summary>
            /// Holds the elevation links even though its name omits the Elevate prefix.
            /// </summary>
            public List<ElevateTechGroupDomainGroup> TechGroupDomainGroups = new List<ElevateTechGroupDomainGroup>();
        }
        /// <summary>
        /// One tech and agent pair produced by an elevation link, flattened into names and ids.
        /// </summary>
        public class TechDomainReport
        {
            /// <summary>
            /// ElevateScope comes from the elevation link name, and Type comes from AgentType.
            /// </summary>
            public static readonly string CSVHeaders = "Tech,TechGroup,Agent,AgentGroup,ElevateScope,Type";

            public int TechId;
            public int TechGroupId;
            public int DomainId;
            public int DomainGroupId;
            public int ElevateTechGroupDomainGroupId;
            public string TechName = "";
            public string TechGroupName = "";
            public string DomainName = "";
            public string MachineName = "";
            public string DomainGroupName = "";
            public string ElevateTechGroupDomainGroupName = "";
            public string AgentType = Consts.AgentType.Managed;

            public bool SetOnDomain;
            [System.Text.Json.Serialization.JsonIgnore]
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        TechName,
                        TechGroupName,
                        DomainName,
                        DomainGroupName,
                        ElevateTechGroupDomainGroupName,
                        AgentType
                    };
                }
            }
        }


        /// <summary>
        /// An account a tech holds on an agent, with the time it was created.
        /// </summary>
        public class ActiveAccountsReport
        {
            public static string CSVHeaders = "Tech,Agent,Create DateTime,Agent Type";
            public int TechId;
            public int DomainId;
            public string TechName = "";
            public string DomainName = "";
            public string MachineName = "";
            public string AgentType = Consts.AgentType.Managed;
            public DateTime CreatedDateTime;
            /// <summary>
            /// Has no initializer, so the Create DateTime column stays null until this string is
            /// set.
            /// </summary>
            public string CreatedDateTimeString;
            public List<string> CSVUnescaped
            {
                get
                {
                    return new()
                    {
                        TechName,
                        DomainName,
                        CreatedDateTimeString,
                        AgentType
                    };
                }
            }
        }

        // Sent back to the Management Console after confirmation that the client is ready
        public class ManagementConsoleUser
        {
            /// <summary>
            /// User details returned for the Management Console, keyed by the client Guid.
            /// </summary>
            public Guid ClientGuid;
            public string Email = "";
            public string AuthenticationMethod = "";
            public string AccountType = "";
            public string BaseAddress = "";
        }

        public class HostInfo
        {
            public string Host = "";
        }

        /// <summary>
        /// A record of random values of several types, together with DataToSign and the time it was
        /// created.
        /// </summary>
        public class SignedRandomData
        {
            public DateTime CreatedDateTime;
            public int int_data;
            public DateTime datetime_data;
            public string DataToSign = "";
            public string string_data = "";
        }

        /// <summary>
        /// Registers a push token against a platform name.
        /// </summary>
        public class DeviceTokenRegistration
        {
            public string Platform = "";
            public string FcmToken = "";
        }

        /// <summary>
        /// Firebase settings for the Android and iOS apps.
        /// </summary>
        public class FirebaseClientConfig
        {
            public string ProjectId = "";
            public string SenderId = "";
            public string StorageBucket = "";
            public string AndroidAppId = "";
            public string AndroidApiKey = "";
            public string IosAppId = "";
            public string IosApiKey = "";
        }

        /// <summary>
        /// An API key together with the source address recorded for it.
        /// </summary>
        public class APIKey
        {
            public int APIKeyId;
            public string Key = "";
            public string SourceAddress = "";
        }

        /// <summary>
        /// A tech's personal credential, stored with encrypted user name, password, second factor
        /// and note, filed under an account leaf path.
        /// </summary>
        public class TechPassword
        {
            public int TechPasswordId;
            public Guid TechPasswordGuid;
            public string Name = "";
            public string Site = "";
            public string Description = "";
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public string EncryptedNote = "";
            public string AccountLeaf = "";
            public DateTime CreatedDateTime;
        }

        public class TechCredentialCSVItem
        {
            /// <summary>
            /// Fixed column order for personal credential CSV files; each header names one property
            /// below.
            /// </summary>
            public static readonly string[] Headers = [ "Name", "Site", "Description", "UserName", "Password", "SecondFactor", "Note" ];
            public string Name { get; set; } = "";
            public string Site { get; set; } = "";
            public string Description { get; set; } = "";
            public string UserName { get; set; } = "";
            public string Password { get; set; } = "";
            public string SecondFactor { get; set; } = "";
            public string Note { get; set; } = "";
        }

        /// <summary>
        /// Earlier contents of a personal credential, keeping both creation and archive times.
        /// </summary>
        public class TechPasswordArchive
        {
            public int TechPasswordId;
            public string Name = "";
            public string Site = "";
            public string Description = "";
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public string EncryptedNote = "";
            public DateTime CreatedDateTime;
            public DateTime ArchivedDateTime;
        }

        /// <summary>
        /// A challenge held for a tech, in encrypted form, under TechKeyHoldingId.
        /// </summary>
        public class TechKeyHolding
        {
            public int TechKeyHoldingId;
            public string EncryptedTechChallenge = "";
        }

        /// <summary>
        /// The answer carries the same TechKeyHoldingId, which ties it back to the held challenge.
        /// </summary>
        public class TechKeyAnswer
        {
            public int TechKeyHoldingId;
            public string TechChallenge = ""; // What we are trying to decrypt
        }

        /// <summary>
        /// ShareToTechId and ToShareTechId are two separate tech ids on one vault share request.
        /// </summary>
        public class VaultShareRequest
        {
            public int VaultShareRequestId;
            public int ShareToTechId;
            public int ToShareTechId;
            public DateTime ShareRequestDateTime;
            public int VaultId;
            public string ShareByManagerEmail = "";
            public string ShareToTechPublicKey = "";
            public bool Automatic;
        }

        /// <summary>
        /// Bundles a share request with the tech, the vault and the credentials it concerns.
        /// </summary>
        public class VaultShareRequestMessage
        {
            public VaultShareRequest Request;
            public Tech Tech;
            public Vault Vault;
            public List<VaultPassword> Credentials = new();
        }

        /// <summary>
        /// A vault credential, carrying both the vault's id and Guid plus the account leaf's id and
        /// path.
        /// </summary>
        public class VaultPassword
        {
            public int VaultPasswordId;
            public int VaultId;
            public Guid VaultPasswordGuid;
            public string VaultName = "";
            public Guid VaultGuid;
            public string Name = "";
            public string Site = "";
            public string Description = "";
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public string EncryptedNote = "";
            public DateTime CreatedDateTime;
            public int AccountLeafId;
            public string AccountLeaf = "";
        }

        public class VaultCredentialCSVItem
        {
            /// <summary>
            /// The seventh header is "AccountLeaf", which pairs with the AccountLeafPath property.
            /// </summary>
            public static readonly string[] Headers = [ "Name", "Site", "Description", "UserName", "Password", "SecondFactor", "AccountLeaf", "Note" ];

            public string Name { get; set; } = "";
            public string Site { get; set; } = "";
            public string Description { get; set; } = "";
            public string UserName { get; set; } = "";
            public string Password { get; set; } = "";
            public string SecondFactor { get; set; } = "";
            public string AccountLeafPath { get; set; } = "";
            public string Note { get; set; } = "";
        }

        /// <summary>
        /// Earlier contents of a vault credential, recorded with its leaf path and archive time.
        /// </summary>
        public class VaultPasswordArchive
        {
            public int VaultPasswordId;
            public int VaultId;
            public string Name = "";
            public string Site = "";
            public string Description = "";
            public string EncryptedPassword = "";
            public string EncryptedUserName = "";
            public string EncryptedSecondFactor = "";
            public string EncryptedNote = "";
            public string AccountLeafPath = "";
            public DateTime CreatedDateTime;
            public DateTime ArchivedDateTime;
        }

        /// <summary>
        /// Two encrypted challenges, one for the vault and one for the tech, held under a single
        /// id.
        /// </summary>
        public class VaultPasswordHolding
        {
            public int VaultPasswordHoldingId;
            public string EncryptedVaultChallenge = "";
            public string EncryptedTechChallenge = "";
        }

        /// <summary>
        /// VaultChallenge is decrypted and then checked against TechChallenge, as the field
        /// comments state.
        /// </summary>
        public class VaultPasswordAnswer
        {
            public int VaultPasswordHoldingId;
            public string VaultChallenge = ""; // What we are trying to decrypt
            public string TechChallenge = "";  // What we expect to match
        }

        /// <summary>
        /// A vault with its public key and encrypted private key; VaultAccess holds the access
        /// level as a string.
        /// </summary>
        public class Vault
        {
            public int InitialTechId;
            /// <summary>
            /// Starts at -1 rather than the int default of 0.
            /// </summary>
            public int VaultId = -1;
            public Guid VaultGuid = Guid.Empty;
            public string Name = "";
            public string Description = "";
            public string PublicKey = "";
            public string EncryptedPrivateKey = "";
            public string VaultAccess = "";
        }

        /// <summary>
        /// A vault key encrypted for one tech, along with who shared it.
        /// </summary>
        public class VaultShareKey
        {
            public int VaultId;
            public int TechId;
            public int ShareByTechId;
            public string EncryptedVaultKey = "";
            public string TechPublicKey = "";

            // When did this actually happen
            public DateTime SharedDateTime = DateTime.MinValue;
        }

        /// <summary>
        /// The same two-challenge pattern as VaultPasswordHolding, used for shared vault keys.
        /// </summary>
        public class VaultShareKeyHolding
        {
            public int VaultShareKeyHoldingId;
            public string EncryptedVaultChallenge = "";
            public string EncryptedTechChallenge = "";
        }

        public class VaultShareKeyAnswer
        {
            public int VaultShareKeyHoldingId;
            public string VaultChallenge = ""; // What we are trying to decrypt
            public string TechChallenge = "";  // What we expect to match
        }

        /// <summary>
        /// One tech's access level on one vault.
        /// </summary>
        public class VaultAccess
        {
            public int TechId;
            public int VaultId;
            public string TechVaultAccess = "";
        }

        /// <summary>
        /// An agent bound to a vault, with its own Guid and public key.
        /// </summary>
        public class VaultAgent
        {
            public int VaultAgentId;
            public int VaultId;
            public Guid VaultAgentGuid;
            public string Name = "";
            public string PublicKey = "";
        }

        /// <summary>
        /// Company name plus icon and banner strings for display.
        /// </summary>
        public class Branding
        {
            public string CompanyName = "";
            public string Icon = "";
            public string Banner = "";
        }

        /// <summary>
        /// A published build with its download location, hash, size, release notes and rollout
        /// percentage.
        /// </summary>
        public class ReleaseInformation
        {
            public string Product = "";
            public string Version = "";
            public int MajorVersion;
            public int MinorVersion;
            public string Platform = "";
            public string DownloadURL = "";
            public string DownloadHash = "";
            public long DownloadSize = 0;
            public string InformationHTML = "";
            public DateTime ReleaseDateTime = DateTime.MinValue;
            public string Stability = "";
            // Percentage of the time to attempt update.
            public int UpdatePercent = 0;

            /// <summary>
            /// Rejects a release that lacks a version, download URL or hash; otherwise it returns
            /// true whenever the strings differ after lowercasing. The version numbers themselves
            /// are not compared.
            /// </summary>
            public bool NewerThan(string current_version)
            {
                // No version, bad release
                if (string.IsNullOrEmpty(Version) || Version == "unknown")
                {
                    // Both an empty Version and the literal "unknown" count as missing.
                    return false;
                }

                // No download URL, bad release
                if (string.IsNullOrEmpty(DownloadURL))
                {
                    // A release with no download URL is rejected.
                    return false;
                }

                // No download hash, bad release
                if (string.IsNullOrEmpty(DownloadHash))
                {
                    // A missing hash also rejects the release, before versions are compared.
                    return false;
                }

                // We are equal, nope
                if (current_version?.ToLower() == Version?.ToLower())
                {
                    // The comparison ignores case, so "1.2-Beta" equals "1.2-beta". A null
                    // current_version never matches a present Version, so the method returns true
                    // for it.
                    return false;
                }

                // Newer, hmmmm
                return true;
            }
            // Whether the client should check for updates.
            public bool ShouldUpdateCheck(Random? rand = null)
            {
                // Uses a new unseeded Random when none is given; passing a seeded one makes
                // results repeatable.
                rand ??= new Random();

                // Next(100) gives 0 to 99, so an UpdatePercent of 25 is true for 25 of the 100
                // values. A value of 0 or less never checks, and 100 or more always does.
                return rand.Next(100) < UpdatePercent;
            }

        }

        /// <summary>
        /// Offer to share client details with a mobile client, stamped with the local time it was
        /// built.
        /// </summary>
        public class MobileShareRequest
        {
            public Guid ClientGuid;
            public string Name = "";
            public string Host = "";
            /// <summary>
            /// Filled with local DateTime.Now when the object is constructed.
            /// </summary>
            public DateTime When = DateTime.Now;
            // This is to confirm the exchange after the mobile client scans our QR code
            public Guid ConfirmationData = Guid.Empty;

            // This is the public key of the mobile client
            public string MobilePublicKey = "";
        }

        /// <summary>
        /// A mobile client's reply, carrying the same ClientGuid and name along with user data.
        /// </summary>
        public class MobileShareResponse
        {
            public Guid ClientGuid;
            public string Name = "";
            public string UserData = "";
        }

        /// <summary>
        /// Sends the mobile client's public key for sharing along with the client identity.
        /// </summary>
        public class MobileShareRequestKey
        {
            public Guid ClientGuid;
            public string Name = "";
            public string Host = "";
            public string MobileShareKey = "";  // The client's public key for sharing data with them
        }

        /// <summary>
        /// Call timing totals for one controller action; the mean time is TotalCallTimeMs divided
        /// by TotalCallCount, so 500 ms over 4 calls gives 125 ms.
        /// </summary>
        public class CallData
        {
            public string MethodControllerAction = "";
            /// <summary>
            /// Set to the full local time at construction, including minutes and seconds.
            /// </summary>
            public DateTime CallDateTimeHour = DateTime.Now;
            public double TotalCallTimeMs;
            public double MinCallTimeMs;
            public double MaxCallTimeMs;
            public long TotalCallCount;
        }

        /// <summary>
        /// Marks a rotation for one tech on one agent; CreatedDateTime starts at MinValue.
        /// </summary>
        public class ForcePasswordRotation
        {
            public int TechId;
            public int DomainId;
            public DateTime CreatedDateTime = DateTime.MinValue;
        }

        /// <summary>
        /// A credential shared once, encrypted locally, valid for MinutesToBeValid minutes and
        /// named for a target user.
        /// </summary>
        public class OneTimeShare
        {
            public string LocalEncryptedUserName = "";
            public string LocalEncryptedPassword = "";
            public string LocalEncryptedSecondFactor = "";
            public int MinutesToBeValid;
            public string ShareToUserName = "";
            public string CredentialName = "";
            public string CredentialType = "";
            public Guid CredentialGuid = Guid.Empty;
            public string Description = "";
        }

        /// <summary>
        /// A destination that activity log status is pushed to, with filters on type, user, address
        /// and status, plus the target host, port, URL and auth header.
        /// </summary>
        public class ClientStatusPush
        {
            public int ClientStatusPushId;
            public string StatusTypeFilter = "";
            public string UserFilter = "";
            public string IPAddressFilter = "";
            public string StatusFilter = "";
            public string Host = "";
            public int Port;
            public string URL = "";
            /// <summary>
            /// Defaults to POST when no method is set.
            /// </summary>
            public string Method = "POST";
            public bool AuthHeaderValueSet;
            public string AuthHeaderName = "";
            public string AuthHeaderValue = "";
            /// <summary>
            /// AuthHeaderValueSet and ClearAuthHeaderValue are separate flags alongside the header
            /// value itself.
            /// </summary>
            public bool ClearAuthHeaderValue;
            /// <summary>
            /// Both times start at MinValue, so a push that has never run shows the earliest
            /// possible date.
            /// </summary>
            public DateTime LastAttemptDateTime = DateTime.MinValue;
            public DateTime LastSuccessDateTime = DateTime.MinValue;
            public int ClientStatusId;
            /// <summary>
            /// TotalErrorCount and ErrorCount are two separate error counters.
            /// </summary>
            public int TotalErrorCount;
            public int ErrorCount;
        }
    }
}
