namespace ReplayClasses
{
    /// <summary>
    /// The recorder's call detail field IDs.
    /// </summary>
    public static class DBDefines
    {
        public enum DBRECENUM
        {
            DBRE_Start_DateTime = 1,
            DBRE_End_DateTime = 2,
            DBRE_Duration = 3
        }
    }
}
