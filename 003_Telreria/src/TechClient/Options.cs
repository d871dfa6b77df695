/*
 * Loads typed option values from a JSON file into an OptionsAll store and writes them back on
 * Save. Values live in separate string, int and double dictionaries, so one name can hold a value
 * of each type. Getters return "", 0 or 0 for a missing name, and the comparisons use those
 * defaults. Setters change only memory unless autoSave is passed, and a Load that finds the file
 * replaces the whole store, dropping unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Telreria.OptionsInfo_TechClient;

namespace Telreria.TechClient
{
    public class Options
    {
        private OptionsAll OptionsStore = new();

        /// <summary>
        /// Names of all known options, taken once from OptionsInfo_TechClient.Infos when the type
        /// initializes.
        /// </summary>
        public static readonly List<string> TechClientOptionNames = OptionsInfo_TechClient.Infos.Select((Info info) =>
        {
            return info.Name;
        }).ToList();

        private static string PathForOptionsFile = Consts.PathForOptionsFile;

        public Options(bool load = true)
        {
            if (load)
            {
                this.Load();
            }
        }

        public void Load()
        {
            // A missing file leaves the current store as it is; an empty file is replaced by "{}"
            // before parsing.
            if (File.Exists(PathForOptionsFile))
            {
                string data = File.ReadAllText(PathForOptionsFile);

                if (data == null || data.Length == 0)
                {
                    data = "{}";
                }

                try
                {
                    OptionsStore = JSON.Deserialize<OptionsAll>(data) ?? throw new Exception("Deserialized to null.");
                }
                catch
                {
                    // Unparsable JSON or a null result resets to an empty store instead of
                    // throwing.
                    OptionsStore = new();
                }

            }
        }
        public bool HasOption(string name)
        {
            // True if the name exists in any of the three typed dictionaries.
            return HasOptionString(name) || HasOptionInt(name) || HasOptionDouble(name);
        }

        public bool HasOptionString(string name)
        {
            return OptionsStore.OptionString.ContainsKey(name);
        }

        public bool HasOptionInt(string name)
        {
            return OptionsStore.OptionInt.ContainsKey(name);
        }

        public bool HasOptionDouble(string name)
        {
            return OptionsStore.OptionDouble.ContainsKey(name);
        }

        public string GetOptionString(string name)
        {
            if (HasOptionString(name))
            {
                return OptionsStore.OptionString[name];
            }
            else
            {
                return string.Empty;
            }
        }

        public int GetOptionInt(string name)
        {
            if (HasOptionInt(name))
            {
                return OptionsStore.OptionInt[name];
            }
            else
            {
                return 0;
            }
        }

        public double GetOptionDouble(string name)
        {
            if (HasOptionDouble(name))
            {
                return OptionsStore.OptionDouble[name];
            }
            else
            {
                return 0;
            }
        }

        public bool IsOptionStringYesOrEmpty(string name)
        {
            return Consts.IsStringYesOrEmpty(GetOptionString(name));
        }

        /// <summary>
        /// Static, so Save calls from every Options instance in the process are serialized; each
        /// Save overwrites the file rather than appending to it.
        /// </summary>
        public static object write_lock = new object();

        public void Save()
        {
            lock (write_lock)
            {
                StreamWriter writer = new StreamWriter(Consts.PathForOptionsFile, false);
                writer.Write(JSON.Serialize(OptionsStore));
                writer.Flush();
                writer.Close();
            }
        }


        public void test()
        {

        }

        /// <summary>
        /// Overwrites any string value under this name; values of other types under the same name
        /// are kept.
        /// </summary>
        public void SetOption(string name, string value, bool autoSave = false)
        {
            OptionsStore.OptionString[name] = value;
            if (autoSave)
            {
                this.Save();
            }
        }

        public void SetOption(string name, int value, bool autoSave = false)
        {
            OptionsStore.OptionInt[name] = value;
            if (autoSave)
            {
                this.Save();
            }
        }

        public void SetOption(string name, double value, bool autoSave = false)
        {
            OptionsStore.OptionDouble[name] = value;
            if (autoSave)
            {
                this.Save();
            }
        }

        public bool IsOptionEqual(string name, List<string> values)
        {
            // Compares without regard to case by lowering both sides. A missing option compares as
            // "", so a list containing "" matches it.
            return values.Select(v => v.ToLower()).Contains(GetOptionString(name).ToLower());
        }

        public bool IsOptionEqual(string name, string value)
        {
            return GetOptionString(name).ToLower() == value.ToLower();
        }

        public bool IsOptionEqual(string name, int value)
        {
            // A missing option reads as 0, so it equals 0 here; the double overload below behaves
            // the same way.
            return GetOptionInt(name) == value;
        }

        public bool IsOptionEqual(string name, double value)
        {
            return GetOptionDouble(name) == value;
        }

        /// <summary>
        /// persistToFile is passed through as the autoSave flag.
        /// </summary>
        public void SetOptionString(string name, string value, bool persistToFile = false)
        {
            this.SetOption(name, value, persistToFile);
        }

        public void SetOptionInt(string name, int value, bool autoSave = false)
        {
            this.SetOption(name, value, autoSave);
        }

        public void SetOptionDouble(string name, double value, bool autoSave = false)
        {
            this.SetOption(name, value, autoSave);
        }

        public void DeleteOption(string name)
        {
            // Removes the name from all three dictionaries; absent entries are ignored and nothing
            // is saved.
            OptionsStore.OptionString.Remove(name);
            OptionsStore.OptionDouble.Remove(name);
            OptionsStore.OptionInt.Remove(name);
        }


        public static string CentralHostOption = "CentralHost.";
        public List<string> GetAllCentralHostOptions()
        {
            List<string> hosts = new();
            foreach (var c in OptionsStore.OptionString.Keys)
            {
                if (c.StartsWith(CentralHostOption))
                {
                    // The prefix is cut off, so "CentralHost.alpha" yields "alpha". A name present
                    // in several dictionaries is listed once per dictionary: strings first, then
                    // doubles, then ints.
                    hosts.Add(c.Substring(CentralHostOption.Length));
                }
            }
            foreach (var c in OptionsStore.OptionDouble.Keys)
            {
                if (c.StartsWith(CentralHostOption))
                {
                    hosts.Add(c.Substring(CentralHostOption.Length));
                }
            }
            foreach (var c in OptionsStore.OptionInt.Keys)
            {
                if (c.StartsWith(CentralHostOption))
                {
                    hosts.Add(c.Substring(CentralHostOption.Length));
                }
            }
            return hosts;
        }


    }
}
