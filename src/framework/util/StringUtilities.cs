namespace dradaria.agent.framework.util
{
    public static class StringUtilities
    {
        /// <summary>A string of as many '*' as the given one has characters, for logging secrets.</summary>
        public static string ReplaceWithStars(string s)
        {
            return s == null ? null : new string('*', s.Length);
        }
    }
}
