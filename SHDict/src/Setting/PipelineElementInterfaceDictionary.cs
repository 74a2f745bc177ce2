/*
 * Keeps pipeline elements under string keys in DictionaryBase's hashtable; the indexer casts back
 * to IPipelineElement and gives null for a missing key, and Add throws on a duplicate key.
 */
using System;
using System.Collections;

namespace ZALNEZA.TELNORIA.Setting
{
    using ZALNEZA.TELNORIA.Pipeline;

    public class PipelineElementInterfaceDictionary : DictionaryBase
    {
        public IPipelineElement this[string key]
        {
            get { return (IPipelineElement)Dictionary[key]; }
        }
        public void Add(string key, IPipelineElement value)
        {
            Dictionary.Add(key, value);
        }
        public bool Contains(string key)
        {
            return Dictionary.Contains(key);
        }
    }
}
