/*
 * Stores Error objects under int keys for the Errors class, which adds each one with a key equal
 * to the current Count. Keys therefore run 0 to Count-1 in the order they were added.
 */
using System;
using System.Collections;

namespace ZALNEZA.TELNORIA.Util
{
    public class ErrorsCollection : DictionaryBase
    {
        public Error this[int key]
        {
            // A missing key returns null rather than throwing.
            get { return (Error) Dictionary[key]; }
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
        public void Add(int key, Error value)
        {
            Dictionary.Add(key, value);
        }
        public bool Contains(int key)
        {
            return Dictionary.Contains(key);
        }
        public void Remove(int key)
        {
            Dictionary.Remove(key);
        }
    }
}
