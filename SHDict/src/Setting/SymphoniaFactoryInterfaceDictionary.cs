/*
 * Keeps IMessageFactory objects under string keys, with typed access over DictionaryBase so
 * callers need no casts. Every member forwards to the inner Dictionary Hashtable.
 */
using System;
using System.Collections;

namespace ZALNEZA.TELNORIA.Setting
{
    using SYMPHONIA3ENGINELib;

    public class SymphoniaFactoryInterfaceDictionary : DictionaryBase
    {
        public IMessageFactory this[string key]
        {
            // A missing key returns null from the Hashtable, and the cast passes that null through
            // unchanged.
            get { return (IMessageFactory)Dictionary[key]; }
            set { Dictionary[key] = value; }
        }
        public ICollection Keys
        {
            get { return Dictionary.Keys; }
        }
        public ICollection Values
        {
            get { return Dictionary.Values; }
        }
        public void Add(string key, IMessageFactory value)
        {
            // Throws ArgumentException if the key already exists; use the indexer setter to
            // replace an entry.
            Dictionary.Add(key, value);
        }
        public bool Contains(string key)
        {
            return Dictionary.Contains(key);
        }
        public void Remove(string key)
        {
            Dictionary.Remove(key);
        }
    }
}
