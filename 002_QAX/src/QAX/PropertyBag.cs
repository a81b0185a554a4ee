/*
 * Reads tab-separated lines of section, key and value into a two-level sorted map. It then turns
 * one section into ItemProperty pairs whose Type and Value are indexes into a StringPool.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace QAX
{
    public class PropertyBag
    {
        private SortedDictionary<string, SortedDictionary<string, string>> _dict;

        //----

        public PropertyBag()
        {
            _dict = new SortedDictionary<string, SortedDictionary<string, string>>();
        }

        public void Read(TextReader reader, string name)
        {
            int count = 0;

            while (true)
            {
                string oline = reader.ReadLine();
                if (oline == null) break;
                // count is the 1-based line number reported in warnings. It is advanced before
                // comment lines and blank lines are skipped, so it matches the physical line.
                count++;

                string line = oline.Trim();
                if (line.StartsWith("#")) continue;
                if (line.Length == 0) continue;

                // Fields after the third are ignored. A line with fewer than three fields is
                // reported to stderr and dropped, and reading goes on.
                string[] items = line.Split('\t');
                if (items.Length < 3)
                {
                    Console.Error.WriteLine("{0}({1}): Invalid Value.", name, count);
                    continue;
                }

                string key = items[0];
                SortedDictionary<string, string> sub;
                if (!_dict.TryGetValue(key, out sub))
                {
                    sub = new SortedDictionary<string, string>();
                    _dict.Add(key, sub);
                }

                // A repeated key within one section overwrites the earlier value, so the last line
                // wins.
                sub[items[1]] = items[2];
            }
        }

        public ItemProperty[] GetProperty(string name, StringPool pool)
        {
            SortedDictionary<string, string> sub;
            // Returns null, not an empty array, when the section is absent.
            if (!_dict.TryGetValue(name, out sub)) return null;

            List<ItemProperty> list = new List<ItemProperty>();
            ItemProperty prop;
            // Pairs come out in the dictionary's key order, whatever order the lines had in the
            // input.
            foreach (KeyValuePair<string, string> pair in sub)
            {
                prop.Type = pool.Add(pair.Key);
                prop.Value = pool.Add(pair.Value);
                list.Add(prop);
            }
            return list.ToArray();
        }
    }    
}
