/*
 * Carries a special-folder request through an event: RootFolder names the CSIDL root and defaults
 * to PERSONAL, and SelectedFolder holds the chosen folder and stays empty unless given. Each
 * constructor replaces only the defaults for the values it takes.
 */
using System;

using LeafComService;
using LeafLite.Model.utils;

namespace Leaf.WebClient {
    public class OpenSpecialFolderEventArgs : EventArgs {
        public CSIDL RootFolder = CSIDL.PERSONAL;
        public string SelectedFolder = string.Empty;

        public OpenSpecialFolderEventArgs() {
        }

        public OpenSpecialFolderEventArgs(CSIDL rootFolder) {
            this.RootFolder = rootFolder;
        }
        public OpenSpecialFolderEventArgs(CSIDL rootFolder, string selectedFolder) {
            this.RootFolder = rootFolder;
            this.SelectedFolder = selectedFolder;
        }

    }
}
