/*
 * Maps website user IDs to their own processing limits, with a default set for everyone else, and
 * reads and writes that map as a JSON file. Read and Save both call Validate, so an accepted or
 * stored policy has version 1, valid limits and positive integer user keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace FENTEVIK.Exchange
{
    /// <summary>Explicit administrator policy matched by website user identifier.</summary>
    public sealed class ProcessingPolicy
    {
        public int Version { get; set; } = 1;
        public ProcessingLimits Defaults { get; set; } = new ProcessingLimits();
        public Dictionary<string, ProcessingLimits> Users { get; set; } = new Dictionary<string, ProcessingLimits>();

        public ProcessingLimits ForUser(string id)
        {
            ProcessingLimits result;
            // Lookup is by exact key text using the dictionary's default ordinal comparer, and a
            // null or unlisted id gets Defaults.
            return id != null && Users.TryGetValue(id, out result) ? result : Defaults;
        }

        public void Validate()
        {
            if (Version != 1 || Defaults == null || Users == null)
            {
                throw new InvalidDataException("Unsupported processing policy.");
            }
            Defaults.Validate();
            foreach (KeyValuePair<string, ProcessingLimits> item in Users)
            {
                long id;
                if (!long.TryParse(item.Key, out id) || id < 1 || item.Value == null) throw new InvalidDataException("Use the registered website user ID for each override.");
                item.Value.Validate();
            }
        }

        public static ProcessingPolicy Read(string path)
        {
            // A missing file yields the built-in defaults without creating the file.
            if (!File.Exists(path)) return new ProcessingPolicy();
            if (new FileInfo(path).Length > 1048576)
            {
                throw new InvalidDataException("Processing policy is too large.");
            }
            ProcessingPolicy result = new JavaScriptSerializer().Deserialize<ProcessingPolicy>(File.ReadAllText(path));
            if (result == null) throw new InvalidDataException("Invalid processing policy.");
            result.Validate();
            return result;
        }

        public void Save(string path)
        {
            Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temporary file is written next to the target and then swapped in, so readers see
            // either the old or the new policy; the finally block removes the temp file if any
            // step fails.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
