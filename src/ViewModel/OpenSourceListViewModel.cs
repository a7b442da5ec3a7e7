/*
 * Supplies the view with a fixed list of third-party components, each with a name, a link and a
 * license. Each entry also carries a command that opens its link.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TorviLor.Utils;
using TorviLor.Windows;
using TorviLor.Helpers;

namespace TorviLor.ViewModel{
    class OpenSourceListViewModel : Internal.PropertyChangedBase
    {
        /// <summary>
        /// Built once per view model as a property initializer. The view shows the entries in this
        /// order, and nothing here adds or removes any.
        /// </summary>
        public List<OpenSourceItem> List { get; set; } = new List<OpenSourceItem>
        {
            new OpenSourceItem
            {
                Link = "https://github.com/bhaptics/haptic-library",
                Name = "bHaptics Haptic Library",
                License = "bHaptics Inc.",
            },
            new OpenSourceItem
            {
                Link = "https://www.newtonsoft.com/json",
                Name = "Json.NET",
                License = "MIT",
            },
            new OpenSourceItem
            {
                Link = "https://github.com/sta/websocket-sharp",
                Name = "websocket-sharp",
                License = "MIT",
            }, 
            new OpenSourceItem
            {
                Link = "http://www.aforgenet.com/",
                Name = "AForge",
                License = "LGPL v3",
            },
            new OpenSourceItem
            {
                Link = "https://github.com/ravibpatel/CrashReporter.NET",
                Name = "CrashReporter.NET",
                License = "MIT",
            },
            new OpenSourceItem
            {
                Link = "http://logging.apache.org/log4net/",
                Name = "log4net",
                License = "Apache License 2.0",
            },
            new OpenSourceItem
            {
                Link = "https://simpleinjector.org/",
                Name = "Simple Injector",
                License = "MIT",
            },
            new OpenSourceItem
            {
                Link = "https://github.com/XamlAnimatedGif/WpfAnimatedGif",
                Name = "WpfAnimatedGif",
                License = "Apache License 2.0",
            },
            new OpenSourceItem
            {
                Link = "https://github.com/filoe/cscore",
                Name = "CSCore",
                License = "Microsoft Public License",
            }
        };
    }

    /// <summary>
    /// One list entry. Each instance creates its own OpenLinkCommand in the constructor.
    /// </summary>
    public class OpenSourceItem
    {
        public RelayCommand OpenLinkCommand { get; set; }

        public OpenSourceItem()
        {
            OpenLinkCommand = new RelayCommand(OpenLink);
        }

        private void OpenLink(object obj)
        {
            // UseShellExecute hands the link to the shell, which opens it with the default
            // handler, such as a browser for a web address. The command parameter is ignored, so
            // Link must be set before the command runs.
            Process.Start(new ProcessStartInfo(Link) { UseShellExecute = true });
        }

        public string Name { get; set; }
        public string Link { get; set; }
        public string License{ get; set; }
    }
}
