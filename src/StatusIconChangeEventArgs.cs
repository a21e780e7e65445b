/*
 * Event data carrying a status icon name as a string, which stays empty unless it is passed to the
 * constructor.
 */
using System;
using LeafComService;

namespace Leaf.WebClient {
    public class StatusIconChangeEventArgs : EventArgs {
        public string StIcon = String.Empty;

        public StatusIconChangeEventArgs() {
        }

        public StatusIconChangeEventArgs(string sticon) {
            this.StIcon = sticon;
        }

    }
}
