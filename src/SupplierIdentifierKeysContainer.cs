/*
 * Groups supplier compound keys by identifier, matching identifiers case-insensitively, and
 * records each key's position in the input order. Enumerating yields each distinct identifier
 * once, and the key list for an identifier can then be fetched. Looking up the position of an
 * unknown key throws an internal import exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Renraro.Model;
using Renraro.Model.ImporterSupplierItems;

using Renraro.ImporterCommon;

namespace Renraro.ImporterSupplierItems
{
    public class SupplierIdentifierKeysContainer : IEnumerable<string>
    {
        private Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<SupplierCompoundKey, int> rowIndexDictionary = new Dictionary<SupplierCompoundKey, int>(new SupplierCompoundKeyEqualityComparer());

        public SupplierIdentifierKeysContainer(IEnumerable<SupplierCompoundKey> supplierCompoundKeys)
        {
            // Positions start at 1 and follow input order. For example, (A,k1), (a,k2), (B,k3) get
            // 1, 2 and 3, and A and a share one entry keyed by the first spelling, so
            // NoOfSuppliers is 2 and NoOfSupplierCompoundKeys is 3.
            int rowIndex = 1;
            foreach (SupplierCompoundKey supplierCompoundKey in supplierCompoundKeys)
            {
                string identifier = supplierCompoundKey.Identifier;
                string supplierKey = supplierCompoundKey.Key;
                if (!dictionary.ContainsKey(identifier))
                {
                    dictionary[identifier] = new List<string>();
                }
                dictionary[identifier].Add(supplierKey);
                // Add throws if the comparer treats this compound key as already present, so a
                // duplicate key stops construction.
                rowIndexDictionary.Add(supplierCompoundKey, rowIndex);
                rowIndex++;
            }
        }

        public int NoOfSuppliers { get { return dictionary.Keys.Count; } }
        public int NoOfSupplierCompoundKeys { get { return dictionary.Values.Sum((List<string> l) => l.Count); } }
        public IEnumerator<string> GetEnumerator()
        {
            return dictionary.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return dictionary.Keys.GetEnumerator();
        }

        public List<string> GetSupplierKeysForIdentifier(string identifier)
        {
            // Returns the stored list itself, not a copy; an unknown identifier throws
            // KeyNotFoundException.
            return dictionary[identifier];
        }

        public int GetRowIndexForSupplierCompoundKey(SupplierCompoundKey key)
        {
            if (rowIndexDictionary.ContainsKey(key))
            {
                return rowIndexDictionary[key];
            }
            else
            {
                throw new PImportInternalCellException($"Cannot find Supplier Compound Key {key} in {nameof(SupplierIdentifierKeysContainer)}.");
            }
        }
    }


}
