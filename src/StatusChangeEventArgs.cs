/*
 * Event data for a status notice, made of an icon type, a title, a text and a context; the three
 * strings default to empty. The constructors chain: the four-argument form calls the
 * three-argument one, which calls the text-only one, so each form adds its own fields on top.
 */
using System;
using System.Windows.Forms;

using LeafComService;

namespace Leaf.WebClient {
    public class StatusChangeEventArgs : EventArgs {
        public ToolTipIcon Type;
        public String Title = String.Empty;
        public String Text = String.Empty;
        public String Context = String.Empty;

        public StatusChangeEventArgs() {
        }

        public StatusChangeEventArgs(String text) {
            this.Text = text;
        }

        public StatusChangeEventArgs(int type, String title,String text)
            : this(text) {

            this.Title = title;

            //Type : { 0 : Info, 1 : Warning, 2 : Error }
            switch(type) {
                case 0:
                    this.Type = ToolTipIcon.Info;
                    break;
                case 1:
                    this.Type = ToolTipIcon.Warning;
                    break;
                case 2:
                    this.Type = ToolTipIcon.Error;
                    break;
                default:
                    break;
            }
        }

        public StatusChangeEventArgs(int type, String title, String text, String context)
            : this(type, title, text) {

            this.Context = context;
        }

    }
}
