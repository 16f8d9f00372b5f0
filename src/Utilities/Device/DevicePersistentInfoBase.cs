/*
 * Holds three key/value records read from device info files and answers lookups against their
 * merge. A subclass supplies GetPersistentInfoFromFile and calls Initialize, which fills each
 * record from its main path and falls back to a second path for the first two. Lookups upper-case
 * the key, so a record has to store upper-case keys for them to be found.
 */
using System;
using System.Collections.Generic;

namespace Utilities.Device
{
    public abstract class DevicePersistentInfoBase
    {
        /// <summary>
        /// Records start empty so a subclass can fill them by hand without calling Initialize.
        /// </summary>
        public DevicePersistentInfoBase()
        {
            PersistentInfo1 = new Dictionary<string, string>();
            PersistentInfo2 = new Dictionary<string, string>();
            PersistentInfo3 = new Dictionary<string, string>();
        }

        protected static readonly string Info1 = "/etc/device/info1.gg";
        protected static readonly string Info1Alt = "/rw/firmware/info1.gg";
        protected static readonly string Info2 = "/etc/device/info2.gg";
        protected static readonly string Info2Alt = "/rw/firmware/info2.gg";
        protected static readonly string Info3 = "/rw/firmware/info3.gg";
        
        protected Dictionary<string, string> PersistentInfo1 { get; private set; }
        protected Dictionary<string, string> PersistentInfo2 { get; private set; }
        protected Dictionary<string, string> PersistentInfo3 { get; private set; }

        /// <summary>
        /// Rebuilt on each read and merged in the order 1, 2, 3, so a later record wins: a key
        /// present in records 1 and 3 yields the record 3 value.
        /// </summary>
        protected Dictionary<string, string> CombinedPersistentInfo
        {
            get
            {
                List<Dictionary<string, string>> lst = new List<Dictionary<string, string>>();
                lst.Add(PersistentInfo1);
                lst.Add(PersistentInfo2);
                lst.Add(PersistentInfo3);
                return MergeDictionaries(lst);
            }
        }

        /// <summary>
        /// Looks up the upper-cased key with the dictionary's own comparer, so with a default
        /// dictionary a key stored in lower case is not found. A null key throws from
        /// ToUpperInvariant.
        /// </summary>
        public string GetDictionaryValueOrDefault(Dictionary<string, string> dict, string key, string defaultValue = null)
        {
            string value;
            if (dict.TryGetValue(key.ToUpperInvariant(), out value))
            {
                return value;
            }
            return defaultValue;
        }

        public string GetValueFromCombinedPersistentInfo(string key, string defaultValue = null)
        {
            return GetDictionaryValueOrDefault(CombinedPersistentInfo, key, defaultValue);
        }

        protected void Initialize()
        {
            // The alternate path is tried only when the reader returns null; an empty dictionary
            // counts as found, and a record found nowhere is left empty.
            PersistentInfo1 = GetPersistentInfoFromFile(Info1) ?? GetPersistentInfoFromFile(Info1Alt) ?? new Dictionary<string, string>();
            PersistentInfo2 = GetPersistentInfoFromFile(Info2) ?? GetPersistentInfoFromFile(Info2Alt) ?? new Dictionary<string, string>();
            // Record 3 has a single path and no fallback.
            PersistentInfo3 = GetPersistentInfoFromFile(Info3) ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets a files contents
        /// </summary>
        /// <param name="filePath">full path to the file where the info is stored</param>
        /// <returns></returns>
        protected abstract Dictionary<string, string> GetPersistentInfoFromFile(string filePath);

        /// <summary>
        /// Copies entries in list order, overwriting duplicates, so the result is a new dictionary
        /// separate from its sources.
        /// </summary>
        private Dictionary<string, string> MergeDictionaries(List<Dictionary<string, string>> list)
        {
            Dictionary<string, string> merged = new Dictionary<string, string>();

            foreach (Dictionary<string, string> dict in list)
            {
                foreach (string key in dict.Keys)
                {
                    merged[key] = dict[key];
                }
            }
            return merged;
        }
    }
}
