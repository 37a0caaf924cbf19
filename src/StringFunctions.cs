namespace IxdeTroStringFunctions
{
    public static class StringFunctions
    {
        /// <summary>
        /// returns the path with a trailing backslash, adding one only when it does not end with one already
        /// </summary>
        public static string AddSlash(string thePath)
        {
            if (thePath.EndsWith(@"\"))
            {
                return thePath;
            }
            return thePath + @"\";
        }
    }
}
