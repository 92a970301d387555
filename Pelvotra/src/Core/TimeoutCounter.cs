using System;
using System.Diagnostics;
using System.Timers;

namespace Pelvotra.Core
{
    /// <summary>
    /// TimeoutCounter: A utility class to perform an action after a given amount of time.
    /// </summary>
    public class TimeoutCounter
    {
        Timer _timer;
        int _timeoutTime;

        /// <summary>
        /// Action to be executed after the timer completes its elapsed time.
        /// To be assigned with a method to invoke after TimeoutCounter is reached.
        /// </summary>
        public Action OnTimeout { get; set; }

        /// <summary>
        /// True once the timer has elapsed.
        /// </summary>
        public bool Timeout;


        /// <summary>
        /// Constructs the TimeoutCounter with timeout needed for TimeoutCounter.
        /// </summary>
        /// <param name="timeout">The timeout duration for TimeoutCounter countdown.</param>
        /// <param name="method">The method that is assigned to delegate to be processed when TimeoutCounter elapses.</param>
        public TimeoutCounter(int timeout, Action method)
        {
            try
            {
                OnTimeout = method;
                Timeout = false;
                _timeoutTime = timeout;
                // The interval is in milliseconds and must be greater than zero. If it is not, the
                // exception is only printed and _timer stays null, so later calls fail inside
                // their own catch blocks.
                _timer = new Timer(_timeoutTime);// new object
                _timer.Elapsed += new ElapsedEventHandler(timerElapsed);
                // With AutoReset off the timer fires once per Start or Reset.
                _timer.AutoReset = false;
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }
        

        ~TimeoutCounter()
        {
            // If the constructor failed, _timer is null and there is nothing to release.
            if (_timer == null) return;
            _timer.Elapsed -= new ElapsedEventHandler(timerElapsed);
            _timer.Stop();
            _timer.Dispose();//Fix possible garbage collection
        }
        
        /// <summary>
        /// A method to reset the countdown timer for TimeoutCounter.
        /// </summary>
        public void Reset()
        {
            try
            {
                _timer.Stop();
                Timeout = false;
                // Setting Interval again restarts the full countdown from now.
                _timer.Interval = _timeoutTime;
                _timer.Start();
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }

        /// <summary>
        /// A method to reset the countdown timer for TimeoutCounter, taking a new countdown duration value.
        /// </summary>
        public void Reset(int timeout)
        {
            try
            {
                _timer.Stop();
                Timeout = false;
                _timeoutTime = timeout;
                _timer.Interval = _timeoutTime;
                _timer.Start();
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }
        
        /// <summary>
        /// Starts the TimeoutCounter timer with existing countdown duration.
        /// </summary>
        public void Start()
        {
            try
            {
                Timeout = false;
                _timer.Start();
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }

        /// <summary>
        /// Stops the TimeoutCounter timer.
        /// </summary>
        public void Stop()
        {
            try
            {
                _timer.Stop();
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }

        /// <summary>
        /// Gets the timeout duration for the TimeoutCounter timer.
        /// </summary>
        public int TimeoutTime
        {
            get { return _timeoutTime; }
        }


        private void timerElapsed(object sender, ElapsedEventArgs args)
        {
            try
            {
                // The flag is set before the callback runs, and it runs on a thread-pool thread.
                // Start and Reset clear it again for the new countdown.
                Timeout = true;
                _timer.Stop();
                
                //call the event handler
                if (OnTimeout != null)
                {
                    OnTimeout();
                }
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }


    }
}
