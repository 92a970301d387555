using System;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// This class extends the main EventArgs class and adds a string as property.
    /// This class may be used for all events that need to raise a string property to their subscribers.
    /// </summary>
    public class StringEventArgs: EventArgs
    {
        /// <summary>
        /// The string may be null; nothing here checks it.
        /// </summary>
        private String _str;
        
        /// <summary>
        /// Construct the StringEventArgs with a string property.
        /// </summary>
        /// <param name="str">This string will be published via the eventclass.</param>
        public StringEventArgs(String str)
        {
            _str = str;
        }
        
        /// <summary>
        /// Gets or sets the string property.
        /// </summary>
        public String StringArg
        {
            // The setter lets a handler change the value that later subscribers of the same event
            // see.
            get 
            {
                return _str;
            }
            set
            {
                _str = value;
            }
        }
    }
}
