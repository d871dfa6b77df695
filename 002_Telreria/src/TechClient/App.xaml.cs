using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telreria.TechClient
{
    /// <summary>
    /// Starts the client: one instance per user. A second instance hands the link it was started
    /// with to the running one and ends without a window.
    /// </summary>
    public partial class App : Application
    {
        // Held for the life of the process: the first instance of the user owns it.
        private static Mutex? instanceMutex;

        public bool IsUnique { get; private set; }

        /// <summary>
        /// The link given on the command line; MainWindow shows it once the client is unlocked.
        /// </summary>
        public string PassedURI { get; set; }

        public ImageSource IconImage { get; set; }
        public ImageSource BannerImage { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ReadArguments(e.Args);

            instanceMutex = new Mutex(true, @"Global\TechIDClient-" + Environment.UserName, out bool createdNew);
            IsUnique = createdNew;
            if (!IsUnique)
            {
                if (PassedURI != null)
                {
                    WindowMessager.SendMessage(PassedURI);
                }
                Shutdown();
                return;
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// "--host ADDRESS" points the client at another central host; a techidmanager: link is
        /// kept in PassedURI.
        /// </summary>
        private void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--host" && i + 1 < args.Length)
                {
                    Consts.TechIDHostAddress = args[++i];
                    Consts.CommandLineSetTechIDHost = true;
                }
                else if (TechClientURI.IsTechIDManagerURI(args[i]))
                {
                    PassedURI = args[i];
                }
            }
        }

        /// <summary>
        /// A branding image downloaded from the host; read whole, so the file is not kept open.
        /// </summary>
        public static ImageSource LoadImageFromFile(string path)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// A built-in image, named by its path in this assembly (e.g. /Resources/x.png).
        /// </summary>
        public static ImageSource LoadImageFromResource(string packPath)
        {
            var uri = packPath.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(packPath, UriKind.Absolute)
                : new Uri("pack://application:,,," + packPath, UriKind.Absolute);
            var image = new BitmapImage(uri);
            image.Freeze();
            return image;
        }
    }
}
