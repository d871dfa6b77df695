// Starts the phone app on this machine, playing the phone's OS (see Phone.cs), and prints the page
// it opens on.
// Usage: dotnet run --project examples/PhoneHost -- <central host address>
//   e.g. dotnet run --project examples/PhoneHost -- http://127.0.0.1:5080/
using PhoneHost;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: PhoneHost <central host address>   (e.g. http://127.0.0.1:5080/)");
    return 2;
}

var phone = Phone.Start(args[0]);
var page = phone.CurrentPage;
Console.WriteLine($"Opened on {page?.GetType().Name ?? "no page"} ({phone.Location})");
foreach (var ex in phone.Ui.Unhandled)
    Console.Error.WriteLine(ex);
// The phone's key store lives only in this process, so its folders are of no use after it.
try { Directory.Delete(phone.FileSystem.Root, true); } catch (IOException) { }
return page == null ? 1 : 0;
