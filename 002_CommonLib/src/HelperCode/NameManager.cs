/*
 * Hands out names that are unique among all the names this instance has returned. Each name is
 * trimmed to a maximum length, and repeats get "_2", "_3" and so on. All state lives in the
 * private set, so one instance must be shared by every caller whose names must not collide.
 */
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
    public class NameManager
    {
        private readonly int _maxLength;
        private readonly int _maxCounter;
        private readonly string _defaultName;

        /// <summary>
        /// Every returned name is recorded here and none is ever removed, so a name stays taken for
        /// the life of the instance.
        /// </summary>
        private HashSet<string> _names = new HashSet<string>();

        public NameManager(int maxLength, int maxCounter = 2000, string defaultName = null)
        {
            _maxLength = maxLength;
            _maxCounter = maxCounter;
            _defaultName = defaultName ?? Translation._("Unnamed");
        }

        public string GetUniqueOf(string name)
        {
            // Null, empty or whitespace-only names fall back to the default, which is the
            // translated "Unnamed" unless another was given.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = _defaultName;
            }

            var trimmedName = name.Trim().LimitLength(_maxLength);
            var uniqueName = trimmedName;

            int counter = 1;

            // The base is shortened so that base plus suffix fits. For example, with maxLength 6
            // and "Layer" taken, the next name is "Laye_2", then "Laye_3"; at "_10" it becomes
            // "Lay_10". Once shortened, the base stays short.
            while (_names.Contains(uniqueName)) // it has same name as another name
            {
                counter = counter + 1;
                string appendCounter = $"_{counter}";
                // check max number of names and name length
                if (counter > _maxCounter || appendCounter.Length > _maxLength)
                {
                    // Thrown once the counter passes _maxCounter (default 2000) or the suffix
                    // alone is longer than _maxLength.
                    throw new Exception(Translation._("Too many names equal to ") + "\"" + name + "\"");
                }
                trimmedName = trimmedName.LimitLength(_maxLength - appendCounter.Length);
                uniqueName = trimmedName + appendCounter;
            }

            _names.Add(uniqueName);

            return uniqueName;
        }
    }
}
