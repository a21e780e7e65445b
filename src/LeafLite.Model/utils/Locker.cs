/*
 * Wraps one bool in a volatile field, so a value set on one thread is seen by reads on other
 * threads.
 */
namespace LeafLite.Model.utils
{
    /// <summary>
    /// A flag shared between threads.
    /// </summary>
    public class Locker
    {
        private volatile bool isLocked;

        public Locker(bool isLocked)
        {
            this.isLocked = isLocked;
        }

        public bool IsLocked
        {
            get { return this.isLocked; }
            set { this.isLocked = value; }
        }
    }
}
