/*
 * Event data holding a width and a height in public fields; the parameterless constructor leaves
 * both at zero.
 */
using System;
using System.Windows.Forms;

using LeafComService;

namespace Leaf.WebClient {
    public class SizeEventArgs : EventArgs {
        public int Height;
        public int Width;

        public SizeEventArgs() {
        }

        public SizeEventArgs(int Width, int Height) {
            this.Width = Width;
            this.Height = Height;
        }
    }
}
