using System;

namespace OpenRouterGui {
    // Single source of truth for identity strings shared by the CLI and the
    // window chrome.
    static class AppInfo {
        public const string Name = "openRouterGUI";
        public const string Version = "2.1.0";
        public const string CopyrightHolder = "(c) 2026 by Dorlatec";
        public const string HomepageUrl = "https://tools.example";
        public const string Description = "OpenRouter credits, models, chat and text tools (CLI + GUI)";
        /// <summary>
        /// Gives the "name/version" form, e.g. "openRouterGUI/2.1.0".
        /// </summary>
        public const string UserAgent = Name + "/" + Version;

        /// <summary>
        /// Rendered as name, version, holder and homepage on one line.
        /// </summary>
        public static string ProgramLine {
            get { return Name + " " + Version + " - " + CopyrightHolder + " (" + HomepageUrl + ")"; }
        }
    }
}
