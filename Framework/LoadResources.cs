using System;

namespace LoadResources
{
    /// <summary>An error whose message is a format and its arguments.</summary>
    public class LException : Exception
    {
        public LException(string format, params object[] args) : base(LoadPack.StringFormat(format, args)) { }
    }

    public static class LoadPack
    {
        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    public static class Extensions
    {
        public static string StringFormat(this string format, params object[] args)
        {
            return LoadPack.StringFormat(format, args);
        }

        /// <summary>No translation exists: the text comes back as it is.</summary>
        public static string Translate(this string texte)
        {
            return texte;
        }
    }
}
