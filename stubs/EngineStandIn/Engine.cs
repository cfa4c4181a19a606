// Stand-in for the host engine's API namespace (NationalInstruments.TestStand.Interop.API). The engine is a
// host program that is not part of this project; this plain stand-in has only the members that the project
// calls: property objects, the string files, raw results files and sequence files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Container
    }

    [Flags]
    public enum PropertyOptions
    {
        PropOption_NoOptions = 0,
        PropOption_InsertIfMissing = 1
    }

    /// <summary>
    /// A container of named sub-properties and booleans, reached by dotted lookup strings.
    /// </summary>
    public class PropertyObject
    {
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

        public string Name { get; set; }

        public bool Exists(string lookupString, int options)
        {
            PropertyObject parent = Parent(lookupString, false, out string leaf);
            return parent != null && parent.mValues.ContainsKey(leaf);
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            return (bool)Get(lookupString);
        }

        public void SetValBoolean(string lookupString, int options, bool value)
        {
            Set(lookupString, options, value);
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            return (PropertyObject)Get(lookupString);
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject value)
        {
            Set(lookupString, options, value);
        }

        /// <summary>
        /// Returns a deep copy with the given name.
        /// </summary>
        public PropertyObject Clone(string name, int options)
        {
            PropertyObject clone = new PropertyObject { Name = name };
            foreach (KeyValuePair<string, object> pair in mValues)
            {
                clone.mValues[pair.Key] = pair.Value is PropertyObject child ? child.Clone(child.Name, options) : pair.Value;
            }
            return clone;
        }

        private object Get(string lookupString)
        {
            PropertyObject parent = Parent(lookupString, false, out string leaf);
            if (parent == null || !parent.mValues.TryGetValue(leaf, out object value))
            {
                throw new KeyNotFoundException("Unknown variable or property name '" + lookupString + "'.");
            }
            return value;
        }

        private void Set(string lookupString, int options, object value)
        {
            bool insert = (options & (int)PropertyOptions.PropOption_InsertIfMissing) != 0;
            PropertyObject parent = Parent(lookupString, insert, out string leaf);
            if (parent == null || (!insert && !parent.mValues.ContainsKey(leaf)))
            {
                throw new KeyNotFoundException("Unknown variable or property name '" + lookupString + "'.");
            }
            parent.mValues[leaf] = value;
        }

        private PropertyObject Parent(string lookupString, bool insert, out string leaf)
        {
            string[] names = lookupString.Split('.');
            PropertyObject current = this;
            for (int i = 0; i < names.Length - 1 && current != null; i++)
            {
                if (!current.mValues.TryGetValue(names[i], out object next) && insert)
                {
                    next = current.mValues[names[i]] = new PropertyObject { Name = names[i] };
                }
                current = next as PropertyObject;
            }
            leaf = names[names.Length - 1];
            return current;
        }
    }

    /// <summary>
    /// What the engine reads from a raw results file: its ID, whether it is ready (not empty) and whether its
    /// run finished (a last line END).
    /// </summary>
    public class RawResultsFile
    {
        public string ID { get; internal set; }
        public bool IsReady { get; internal set; }
        public bool IsComplete { get; internal set; }
        public IList<string> Results { get; internal set; }
    }

    public class Engine
    {
        private static readonly Lazy<Dictionary<string, string>> Strings = new Lazy<Dictionary<string, string>>(ReadStringFiles);

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            return new PropertyObject { Name = string.Empty };
        }

        /// <summary>
        /// Returns the text of a key in a category of the string files beside the running assembly, or null.
        /// </summary>
        public string GetResourceString(string category, string key)
        {
            return Strings.Value.TryGetValue(category + "/" + key, out string text) ? text : null;
        }

        private static Dictionary<string, string> ReadStringFiles()
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            string folder = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
            foreach (string file in Directory.GetFiles(folder, "*.strings"))
            {
                string category = string.Empty;
                foreach (string line in File.ReadAllLines(file))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        category = line.Substring(1, line.Length - 2);
                    }
                    else if (equals > 0)
                    {
                        strings[category + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Replace("\\n", "\n");
                    }
                }
            }
            return strings;
        }

        public RawResultsFile ReadRawResultsFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            RawResultsFile file = new RawResultsFile { IsReady = lines.Length > 0 };
            if (file.IsReady && lines[0].StartsWith("ID="))
            {
                file.ID = lines[0].Substring(3);
            }
            file.IsComplete = lines.Length > 1 && lines[lines.Length - 1].Trim() == "END";
            file.Results = lines.Skip(1).Where(line => line.Trim() != "END").ToList();
            return file;
        }

        /// <summary>
        /// Processes a raw results file with a configuration set: writes a plain text report of its results
        /// into the report folder and returns the report's path.
        /// </summary>
        public string ProcessRawResultsFile(string path, string configurationSetName, string reportFolder)
        {
            RawResultsFile file = ReadRawResultsFile(path);
            if (file.ID == null)
            {
                throw new InvalidDataException("'" + Path.GetFileName(path) + "' is not a raw results file: its first line is not ID=<id>.");
            }
            string reportPath = Path.Combine(reportFolder, Path.GetFileNameWithoutExtension(path) + "_Report.txt");
            List<string> report = new List<string>
            {
                "Report for " + file.ID,
                "Configuration set: " + configurationSetName,
                "Results file: " + path,
                "Results: " + file.Results.Count + (file.IsComplete ? string.Empty : " (run not finished)")
            };
            report.AddRange(file.Results);
            File.WriteAllLines(reportPath, report);
            return reportPath;
        }

        /// <summary>
        /// Loads a sequence file; a missing or unreadable file throws with the load error as its message.
        /// </summary>
        public void LoadSequenceFile(string path)
        {
            using (File.OpenRead(path))
            {
            }
        }
    }
}
