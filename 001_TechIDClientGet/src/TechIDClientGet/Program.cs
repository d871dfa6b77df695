/*
 * Command-line tool that passes a command to a TechIDClient process running for the current user
 * and prints its reply. The first argument selects one of three paths. "version" and "help" are
 * answered locally. The control commands (passphrase, lock, elevate-request list/approve/deny) are
 * sent as plain text messages. Anything else is treated as a credential URI, and the JSON reply is
 * printed whole or narrowed to one property. Each path that talks to TechIDClient builds its own
 * TwoPipeClient on a channel named after Environment.UserName and sends exactly one message. Main
 * returns 0 after printing a reply and 1 for usage errors, failed contact or failure replies.
 */
using Telreria;
using Telreria.Shared;
using System.Text;
using System.Text.Json;
using System;
using System.Security.Principal;

namespace TechIDClientGet;

class Program
{
    static int Main(string[] args)
    {
      
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: TechIDManagerURI [what]");
            return 1;
        }

        // Only the command word is lowercased, so "Version" and "VERSION" both match; the
        // credential path later reads args[0] again with its original casing.
        var arg1 = args[0].ToLower();

        if (arg1 == "version")
        {
            // Write rather than WriteLine, so a script capturing the output gets the bare version
            // string with no newline.
            Console.Write(Telreria.Consts.Version);
            return 0;
        }
        else if (arg1 == "help")
        {
            Console.WriteLine("Usage: [what] | [{TechIDClientLinkURL} [Piece]] ");
            Console.WriteLine("  where [what] can be:");
            Console.WriteLine("    version - prints the version of this executable");
            Console.WriteLine("    help - prints this help text");
            Console.WriteLine("    passphrase [passphrase] - unlocks TechIDClient with the specified passphrase");
            Console.WriteLine("    lock - locks TechIDClient");
            Console.WriteLine("    elevaterequest.list - lists all elevate requests");
            Console.WriteLine("    elevaterequest.approve ElevateRequestId - approves an elevate request");
            Console.WriteLine("    elevaterequest.deny ElevateRequestId - denies an elevate request");
            Console.WriteLine("  or where [{TechIDClientLinkURL}] is a URL that identifies a credential in TechIDClient:");
            Console.WriteLine("    {TechIDClientLinkURL} - prints all information about the credential in json format");
            Console.WriteLine("    {TechIDClientLinkURL} [Piece] - prints the single 'Piece' of information about the credential, Password, UserName, Site, etc...");
            return 0;
        }
        else if (arg1 == "passphrase")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: passphrase [passphrase]");
                return 1;
            }
            // The channel name embeds the OS user name, so each user reaches the TechIDClient
            // listening under their own name; the passphrase is sent as the text after
            // "passphrase:".
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            var res = client.SendAndReceive("passphrase:" + args[1]);
            Console.WriteLine(res);
            return 0;
        }
        else if (arg1 == "lock")
        {
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            var res = client.SendAndReceive("lock");
            Console.WriteLine(res);
            return 0;
        }
        else if (arg1 == "elevaterequest.list")
        {
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            var res = client.SendAndReceive("elevaterequest.list");
            Console.Write(res);
            return 0;
        }
        else if (arg1 == "elevaterequest.approve")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: elevaterequest.approve ElevateRequestId");
                return 1;
            }
            // Parsing before sending means only the integer's canonical form goes into the
            // message, e.g. "007" is sent as "elevaterequest.approve:7"; a non-number stops here
            // without contacting TechIDClient.
            if (!int.TryParse(args[1], out int elevateRequestId))
            {
                Console.Error.WriteLine("Invalid ElevateRequestId. Must be an integer.");
                return 1;
            }
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            var res = client.SendAndReceive($"elevaterequest.approve:{elevateRequestId}");
            Console.Write(res);
            return 0;
        }
        else if (arg1 == "elevaterequest.deny")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: elevaterequest.deny ElevateRequestId");
                return 1;
            }
            if (!int.TryParse(args[1], out int elevateRequestId))
            {
                Console.Error.WriteLine("Invalid ElevateRequestId. Must be an integer.");
                return 1;
            }
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            var res = client.SendAndReceive($"elevaterequest.deny:{elevateRequestId}");
            Console.Write(res);
            return 0;
        }

        // Any first argument that matched no command word falls through to here, so a mistyped
        // command is reported as "URI is not a TechIDManagerURI".
        var techClientUri = args[0];

        if (!TechClientURI.IsTechIDManagerURI(techClientUri))
        {
            Console.Error.WriteLine("URI is not a TechIDManagerURI");
            return 1;
        }

        string raw = "";

        // 1) Conjure response from TechIDClient
        try
        {
            var client = new TwoPipeClient(
                "TechIDClient-" + Environment.UserName
            );
            // Uses SendAndReceive's default 5000 ms timeout for both connecting and waiting for
            // the reply.
            raw = client.SendAndReceive("techclientlink.get:" + techClientUri);
        }
        catch (Exception ex)
        {
            // Catches a failed connection as well as the TimeoutException raised when no reply
            // arrives within the timeout.
            Console.Error.WriteLine("No response from TechIDClient (might be closed) " + ex.Message);
            return 1;
        }

        // 2) Handle special cases
        if (raw == "locked")
        {
            // Failure replies are exact, case-sensitive whole strings; any other reply is taken to
            // be the credential as JSON.
            Console.Error.WriteLine("Response from TechIDClient. TechIDClient is locked.");
            return 1;
        }
        if (raw == "error")
        {
            Console.Error.WriteLine("Response from TechIDClient. Internal Error");
            return 1;
        }
        if (raw == "not found")
        {
            Console.Error.WriteLine("Response from TechIDClient. Credential Not Found");
            return 1;
        }


        // 3) Args provided:
        if (args.Length == 2)
        {
            try
            {
                // With exactly two arguments, the second names a JSON property, matched
                // case-sensitively (e.g. "Password" but not "password"); with three or more
                // arguments the else branch prints the whole reply.
                string whatProperty = args[1];
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // GetString throws for non-string values such as numbers or objects, so those also
                // end in the catch below; a JSON null prints as an empty string.
                string output = root.GetProperty(whatProperty).GetString() ?? "";
                Console.Write(output);
            }
            catch (Exception x)
            {
                Console.Error.WriteLine("Could not parse JSON or property not found: " + x.Message);
                return 1;
            }
        }
        else
        {
            // Printed without a trailing newline so the JSON can be piped straight into another
            // tool.
            Console.Write(raw ?? "");
        }

        return 0;
    }
}
