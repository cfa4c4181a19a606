using NationalInstruments.TestStand.Interop.API;
using System;

namespace ResultProcessingToolData
{
    /// <summary>
    /// A configuration set that processing applies to raw results files.
    /// </summary>
    public class ConfigurationSet
    {
        public ConfigurationSet(string name, string guid, bool hasOfflineResultsConfiguration)
        {
            Name = name;
            GUID = guid;
            HasOfflineResultsConfiguration = hasOfflineResultsConfiguration;
        }

        public string Name { get; }
        public string GUID { get; }
        public bool HasOfflineResultsConfiguration { get; }
    }

    /// <summary>
    /// A profile's callbacks sequence file; an empty path is not set and not invalid.
    /// </summary>
    public class CallbacksFile
    {
        public CallbacksFile(Engine engine, string path)
        {
            Path = path ?? string.Empty;
            if (IsSet)
            {
                try
                {
                    engine.LoadSequenceFile(Path);
                }
                catch (Exception e)
                {
                    LoadErrorMessage = e.Message;
                }
            }
        }

        public string Path { get; }
        public string LoadErrorMessage { get; }

        public bool IsSet
        {
            get { return Path.Length > 0; }
        }

        public bool IsValidCallbacksFilePath
        {
            get { return LoadErrorMessage == null; }
        }
    }
}
