/*
 * Creates the named pipe endpoints for local messaging between processes. Server ends carry an
 * access list that grants full control to the current user, LocalSystem and built-in
 * Administrators, while client ends open with no access list of their own. Both ends use
 * asynchronous mode.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace Telreria.Shared
{
    internal static class WinPipe
    {
        private static PipeSecurity BuildSameUserDacl()
        {
            PipeSecurity security = new PipeSecurity();

            var sidCur = WindowsIdentity.GetCurrent().User!; // current user SID
            security.AddAccessRule(new PipeAccessRule(sidCur, PipeAccessRights.FullControl, AccessControlType.Allow));

            var sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new PipeAccessRule(sidSystem, PipeAccessRights.FullControl, AccessControlType.Allow));
            var sidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new PipeAccessRule(sidAdmins, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        public static NamedPipeServerStream CreateServer(string name, PipeDirection dir)
        {
            PipeSecurity security = BuildSameUserDacl();

            // The label string is applied only if the privilege could be enabled, and any error
            // while setting it is swallowed, so the server is still created with the base access
            // rules.
            if (WinPrivilege.Enable("SeSecurityPrivilege"))  // optional but harmless
            {
                try
                {
                    security.SetSecurityDescriptorSddlForm("S:(ML;;NW;;;ME)", AccessControlSections.Audit);
                }
                catch { /* ignore */ }
            }

            // Allowing one server instance means a second server for the same name fails while the
            // first is open.
            return NamedPipeServerStreamAcl.Create(
                name,
                dir,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous,
                inBufferSize: 0,
                outBufferSize: 0,
                pipeSecurity: security,
            inheritability: HandleInheritability.None,
                additionalAccessRights: (PipeAccessRights)0);
        }

        public static NamedPipeClientStream CreateClient(string name, PipeDirection dir)
        {
            // The server name "." limits clients to pipes on the local machine.
            return new NamedPipeClientStream(
                ".", name, dir,
                PipeOptions.Asynchronous);   // client needs no ACL
        }
    }
}
