namespace TalroNix.OnePassword
{
    internal partial class Brain
    {
        /// <summary>
        /// The source lacks the half of Resources that holds the Lua modules, clues and
        /// recipes; these are the members Brain reads, declared without data, so no fill or save
        /// plan can be made until that half is supplied.
        /// </summary>
        private static partial class Resources
        {
            public static readonly byte[] Clues;
            public static readonly byte[] Recipes;
        }
    }
}
