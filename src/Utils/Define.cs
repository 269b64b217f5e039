/*
 * Models a preprocessor define as a key with an optional value. Equality, Parse and the collection
 * lookups all go by Key alone, with case-sensitive string comparison, so "A=1" and "A=2" count as
 * the same define.
 */
using System;
using System.Collections.Generic;

namespace elteNo.Utils
{
    public class Define
    {
        /// <summary>
        /// The name of this Define
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The value of this define, if present. Flags
        /// should not have values, or have NULL 
        /// </summary>
        public string Value { get; set; }
        
        /// <summary>
        /// It determines if this is a Flag or a Key/Value pair.
        /// </summary>
        public bool IsFlag { 
			// True for a null, empty or whitespace-only value. The second test is already covered
			// by the first.
			get { return string.IsNullOrWhiteSpace(Value) || string.IsNullOrEmpty(Value); }
		}

        public Define(string key, string value) 
        {
            Key = key; Value = value;
        }

        public bool PresentInCollection(IEnumerable<Define> collection) 
        {
            foreach(Define d in collection)
                if(d.Key == this.Key) 
                    return true;

            return false;
        }

        public override string ToString() 
        {
            // The output mirrors IsFlag: ("DEBUG", "") gives "DEBUG", and ("LEVEL", "3") gives
            // "LEVEL=3".
            string raw = Key;
            if(!String.IsNullOrEmpty(Value) && !String.IsNullOrWhiteSpace(Value))
                raw += "=" + Value;
            return raw;
        }

        public override bool Equals(object obj) 
        {
            Define rhs = obj as Define;
            if(rhs == null)
                return false;
            else
                return this.Key == rhs.Key; // They define the same key, they are equal.
        }

        public override int GetHashCode() 
        {
            return Key == null ? 0 : Key.GetHashCode();
        }

        public static Define Parse(string raw) 
        {
            // Splits on the first '=' only, so "A=B=C" becomes key "A" with value "B=C".
            string[] tokens = raw.Split(new char[] {'='}, 2);
            if(tokens.Length < 1)
                return null;
            
            string key = tokens[0];
            // Without '=' the value is empty, which makes the define a flag.
            string value = tokens.Length > 1 ? tokens[1] : string.Empty;

            return new Define(key, value);
        }

        public static Define FindInCollection(string key, IEnumerable<Define> collection) 
        {
            // Returns the first define with this key, or null if none has it.
            foreach(Define define in collection) 
            {
                if(define.Key == key)
                    return define;
            }
            
            return null;
        }
    }
}
