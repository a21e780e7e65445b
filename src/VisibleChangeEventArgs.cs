/*
 * Event data carrying one visibility flag; the parameterless constructor leaves IsVisible false.
 */
using System;
using System.Windows.Forms;

using LeafComService;

namespace Leaf.WebClient {
    public class VisibleChangeEventArgs : EventArgs {
        public bool IsVisible;

        public VisibleChangeEventArgs() {
        }

        public VisibleChangeEventArgs(bool isvisible) {
            this.IsVisible = isvisible;
        }
    }
}
