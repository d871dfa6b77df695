/*
 * Holds option values in three dictionaries keyed by option name: one each for strings, ints and
 * doubles.
 */
using System.Collections.Generic;

namespace Telreria.TechClient
{
    public class OptionsAll
    {
        public Dictionary<string, string> OptionString = new();
        public Dictionary<string, int> OptionInt = new();
        public Dictionary<string, double> OptionDouble = new();

        public OptionsAll()
        {

        }
    }
}
