/*
 * Holds one process-wide cookie store, reached through Instance, along with a public Host string.
 * Cookies exposes the live collection itself, so callers add to it directly. GetCookies copies out
 * the cookies whose Domain equals the given string, and ToString renders all of them for logging.
 */
using System.Linq;
using System.Text;
using System.Net;
using System.Windows.Forms;

namespace Leaf.WebClient
{
    public class Session
    {
        static Session instance = null;

        #region Members

        public string Host = string.Empty;
        CookieCollection cookies = new CookieCollection();

        /// <summary>
        /// Returns Cookies for host.
        /// </summary>
        public CookieCollection Cookies
        {
            get { return cookies; }
        }
        #endregion

        #region Static methods

        public static Session Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Session();
                }
                return instance;
            }
        }
        #endregion

        #region Constructors/Destructors

        protected Session()
        {

        }

        #endregion

        #region Methods

        /// <summary>
        /// Return CookieCollection for domain
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public CookieCollection GetCookies(string domain)
        {
            CookieCollection list = new CookieCollection();
            foreach (Cookie item in cookies)
            {
                // Plain string equality, case-sensitive with no subdomain matching, so a cookie
                // with Domain ".example.com" is not returned for "example.com".
                if (item.Domain == domain)
                    list.Add(item);
            }
            return list;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Cookies(");
            foreach (Cookie item in cookies)
            {
                sb.Append(item.ToString());
                // The separator follows every cookie, including the last: cookies a=1 and b=2
                // render as "Cookies(a=1, b=2, )".
                sb.Append(", ");
            }
            sb.Append(")");

            return sb.ToString();
        }
        #endregion
    }
}
