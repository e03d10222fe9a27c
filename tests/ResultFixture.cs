/*
 * Builds a fixed result manifest and writes it, with generated samples, to a result archive in a
 * caller-supplied directory, so tests can read it back and check it against known numbers.
 * Manifest assembles the units, streams, variables, tag, script and events. Write passes that
 * manifest to ResultArchiveWriter and computes every sample value with Value, so a test can
 * recompute any expected value from the variable index and sample index alone. NewDirectory gives
 * each test its own temporary folder to pass to Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Strings;
using FENTEVIK.Exchange;

namespace Tests
{
    /// <summary>
    /// Writes a small result archive through part 001's writer: three units with one, two and three
    /// ports, two streams between them, an output and an input variable per unit and stream, one tag
    /// with its value and quality, one script, two events and tens of samples every 10 s. Variable
    /// i's value at sample s is Value(i, s).
    /// </summary>
    internal static class ResultFixture
    {
        /// <summary>
        /// 31 samples every 10 s span 0 to 300 s, which matches the DurationSeconds that Manifest
        /// sets.
        /// </summary>
        internal const int Samples = 31;
        internal static readonly string[] UnitIds = { "7f0a1c52-0d3b-4d8e-9a41-1c1a0f8e2b01", "7f0a1c52-0d3b-4d8e-9a41-1c1a0f8e2b02", "7f0a1c52-0d3b-4d8e-9a41-1c1a0f8e2b03" };
        internal static readonly string[] StreamIds = { "stream-1", "stream-2" };

        /// <summary>
        /// Values stay distinct across variables while sample * 1.5 stays below 100; for example,
        /// variable 2 at sample 4 is 200 + 6 = 206.
        /// </summary>
        internal static double Value(int variable, int sample) => variable * 100 + sample * 1.5;

        internal static ResultManifest Manifest()
        {
            var m = new ResultManifest
            {
                Version = 3, ProjectId = "2b9d6e1e-5f43-4a8b-8d0e-3c6a9b7e4f10", ProjectName = "Plant", RunId = "5c2e8f0a-7b1d-4e6c-9f3a-2d8b1e6c0a77",
                StepSeconds = 1, DurationSeconds = (Samples - 1) * 10, SampleIntervalSeconds = 10, CompletedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                ScriptsIncluded = true,
                Scripts = { new ResultScript { Id = "rule-1", Name = "Rule one", Kind = "Rule", Folder = "", Code = "x = 1", Enabled = true, RunMode = "EveryCycle" } },
                Events = { new ResultEvent { TimeSeconds = 50, Severity = "Info", Message = "Pump started" }, new ResultEvent { TimeSeconds = 120, Severity = "Warning", Message = "Level high" } },
                Tags = { new ResultTag { Id = "tag-1", Name = "Feed rate", Alias = "FR", Type = "Double" } }
            };
            for (int u = 0; u < UnitIds.Length; u++)
            {
                var unit = new ResultUnit { Id = UnitIds[u], Name = "Unit " + (u + 1), ModelKey = "Model" + (u + 1), X = 40 + 200 * u, Y = 60 + 40 * u, Width = 110, Height = 65, Number = u + 1 };
                // Unit u gets u + 1 ports, with P0 as its only In port and the rest Out, so the
                // first unit has just P0 and the third has P0, P1 and P2.
                for (int p = 0; p <= u; p++) unit.Ports.Add(new ResultPort { Name = "P" + p, Direction = p == 0 ? "In" : "Out", Order = p, Location = p == 0 ? 3 : 1 });
                m.Units.Add(unit);
            }
            // Each stream runs from a unit's P1 Out port into the previous unit's P0, which works
            // only because the second and third units have at least two ports.
            m.Connections.Add(new ResultConnection { Id = StreamIds[0], Name = "Feed", FromUnitId = UnitIds[1], FromPort = "P1", ToUnitId = UnitIds[0], ToPort = "P0", Number = 1 });
            m.Connections.Add(new ResultConnection { Id = StreamIds[1], Name = "Product", FromUnitId = UnitIds[2], FromPort = "P1", ToUnitId = UnitIds[1], ToPort = "P0", Number = 2 });
            // Units come first and then streams, each adding flow and then setpoint, so variables
            // 0 to 9 follow this order and the tag's two variables are 10 and 11.
            foreach (string owner in UnitIds.Concat(StreamIds))
            {
                m.Variables.Add(new ResultVariable { Id = owner + "/flow", OwnerId = owner, Name = "Flow", Unit = "t/h", Kind = StringTable.StringAt462() });
                m.Variables.Add(new ResultVariable { Id = owner + "/setpoint", OwnerId = owner, Name = "Setpoint", Unit = "%", Kind = StringTable.StringAt509() });
            }
            m.Variables.Add(new ResultVariable { Id = "tag-1/value", OwnerId = "tag-1", Name = "Value", Kind = "Tag" });
            m.Variables.Add(new ResultVariable { Id = "tag-1/quality", OwnerId = "tag-1", Name = "Quality", Kind = "Tag" });
            return m;
        }

        internal static string Write(string directory, ResultManifest manifest = null)
        {
            // A null manifest falls back to the default from Manifest.
            manifest = manifest ?? Manifest();
            string path = Path.Combine(directory, "plant" + ResultArchiveExtension);
            using (var writer = new ResultArchiveWriter(path, manifest))
            {
                for (int s = 0; s < Samples; s++)
                    writer.AddSample(new ResultSample { TimeSeconds = s * 10, Values = manifest.Variables.Select((v, i) => Value(i, s).ToString(CultureInfo.InvariantCulture)).ToArray() });
                // All samples are added in increasing time before Complete is called.
                writer.Complete();
            }
            return path;
        }

        /// <summary>The extension the program's open and save dialogs use for result archives.</summary>
        internal static string ResultArchiveExtension => StringTable.StringAt92();

        /// <summary>
        /// A fresh GUID-named folder under the temp path keeps tests from colliding, and nothing
        /// here deletes it.
        /// </summary>
        internal static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fx" + Guid.NewGuid().ToString("N"))).FullName;
    }
}
