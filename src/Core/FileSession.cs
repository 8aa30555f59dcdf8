/*
 * Describes an identified file session with its mode and flags that mark whether a read or write
 * has happened. Two sessions are equal when their identifiers are equal.
 */
using System;

namespace Elbenix.AirMount.Core
{
    /**
    * @brief 文件会话
   **/    
   
    public class FileSession
    {
        public string Identifier { get; }

        public FileSessionMode Mode { get; }

        public bool WritePerformed { get; set; }

        public bool ReadPerformed { get; set; }        

        private FileSession(string identifier, FileSessionMode mode) 
        {
            Identifier = identifier;
            Mode = mode;
        }

        /// <summary>
        /// Returns null for a null or empty identifier, so every session built has an identifier
        /// that Equals and GetHashCode can use.
        /// </summary>
        public static FileSession SessionWithIdentifier(string identifier, FileSessionMode mode)
        {
            if (string.IsNullOrEmpty(identifier))
                return null;

            return new FileSession(identifier, mode);        
        }

        public override bool Equals(object obj)
        {
            var session = obj as FileSession;
            if (session == null)
                return false;

            return Identifier.Equals(session.Identifier);
        }

        public override int GetHashCode()
        {
            return Identifier.GetHashCode();
        }       
    }
}
