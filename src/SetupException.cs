using System;

namespace ValriVio
{
    /// <summary>A failure shown to the user by its Strings key.</summary>
    sealed class SetupException : Exception
    {
        public string Key { get; }

        /// <summary>
        /// Without a message the key also becomes Exception.Message, so logs still show something
        /// readable.
        /// </summary>
        public SetupException(string key, string message = null) : base(message ?? key) => Key = key;
    }
}
