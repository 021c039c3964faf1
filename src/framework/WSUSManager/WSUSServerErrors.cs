using System;
using System.Collections.Generic;

namespace WSUSManager
{
    /// <summary>
    /// The last error of each WSUS operation; HasChangedReset tells once that they changed.
    /// </summary>
    public class WSUSServerErrors
    {
        private static readonly WSUSServerErrors instance = new WSUSServerErrors();
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();
        private bool changed;

        public static WSUSServerErrors Instance
        {
            get { return instance; }
        }

        /// <summary>Records the outcome of an operation: its error message, or null when it succeeded.</summary>
        public void Report(string operation, string error)
        {
            lock (errors)
            {
                string previous;
                errors.TryGetValue(operation, out previous);
                if (previous == error) return;
                changed = true;
                if (error == null) errors.Remove(operation);
                else errors[operation] = error;
            }
        }

        /// <summary>True when the errors changed since the last read; reading resets it.</summary>
        public bool HasChangedReset
        {
            get
            {
                lock (errors)
                {
                    bool result = changed;
                    changed = false;
                    return result;
                }
            }
        }
    }
}
