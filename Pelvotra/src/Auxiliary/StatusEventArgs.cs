using System;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Event arguments for Status change events
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// Current the state of the device
        /// </summary>
        private Status _state;

        /// <summary>
        /// Creates a new event with a given Status
        /// </summary>
        /// <param name="state">The status of the device</param>
        public StatusEventArgs(Status state)
        {
            // The state is stored as given; no change notification exists on this class.
            _state = state;
        }

        /// <summary>
        /// Gets or sets the current state of the device
        /// </summary>
        public Status State
        {
            get
            {
                return _state;
            }
            set
            {
                // The comparison only skips a store of the same value; nothing is raised either
                // way.
                if (_state != value)
                {
                    _state = value;
                }
            }
        }
    }
}
