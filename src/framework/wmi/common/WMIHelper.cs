using System;

namespace dradaria.agent.framework.wmi.common
{
    public class WMIHelper
    {
        public enum OSArchitecture
        {
            Unknown,
            ThirtyTwoBit,
            SixtyFourBit
        }

        public static OSArchitecture GetOSArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? OSArchitecture.SixtyFourBit : OSArchitecture.ThirtyTwoBit;
        }
    }
}
