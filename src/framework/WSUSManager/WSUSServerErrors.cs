using System;

namespace WSUSManager
{
    public class WSUSServerErrors
    {
        private static readonly WSUSServerErrors instance = new WSUSServerErrors();

        public static WSUSServerErrors Instance
        {
            get { return instance; }
        }

        public bool HasChangedReset
        {
            get { throw new NotImplementedException("Integrations and helpers (issue 5)"); }
        }
    }
}
