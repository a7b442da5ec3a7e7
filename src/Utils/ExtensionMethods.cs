using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorviLor.Utils
{
    public static class ExtensionMethods
    {
        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // The matches are collected first, so the collection is not changed while it is being
            // enumerated. Returns how many items were removed.
            List<T> itemsToRemove = coll.Where(condition).ToList();

            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }
    }
}
