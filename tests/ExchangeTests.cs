/*
 * These tests cover the exchange formats without any window. They write and read result archives
 * and refuse bad ones. They round-trip study packages and DSF project files and read a DPS package
 * built by hand. They also check the processing policy file, validation of a result against its
 * study, and the study hash check. Every test instance gets its own temporary directory, created
 * in a field initializer and deleted recursively in Dispose. xUnit creates a new instance per test
 * and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using FENTEVIK.Exchange;
using Xunit;

namespace Tests
{
    public class ExchangeTests : IDisposable
    {
        /// <summary>
        /// The directory name is "xt" followed by a hyphen-free GUID, so parallel test instances
        /// never share a directory.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xt" + Guid.NewGuid().ToString("N"))).FullName;
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The study and the result manifest both use this id. That shared id is what lets
        /// validation match the result's unit to the study's unit.
        /// </summary>
        const string UnitId = "6c1a3e58-9f7e-4a62-9a43-0d6f1d7f3b11";

        static StudyPackage Study()
        {
            // The project has one unit whose FlowsheetLabel "Mill 1" and ModelKey "Mill" the
            // result manifest repeats. The study covers 10 s sampled every 5 s.
            var project = new XDocument(new XElement("StructuredProjectDocument",
                new XElement("Format", "FENTEVIK.StructuredProject"), new XElement("Version", 1), new XElement("ProjectName", "P"),
                new XElement("Flowsheet", new XElement("Units", new XElement("StructuredUnitData",
                    new XElement("Guid", UnitId), new XElement("ModelKey", "Mill"), new XElement("FlowsheetLabel", "Mill 1"))))));
            return new StudyPackage { Manifest = new StudyManifest { DurationSeconds = 10, SampleIntervalSeconds = 5 }, StructuredProject = project };
        }

        /// <summary>
        /// The project id is copied from the study, and the unit name and model key repeat the
        /// study's unit. Changing any of these is what StudyResultValidation refuses.
        /// </summary>
        static ResultManifest Manifest(StudyPackage study) => new ResultManifest
        {
            ProjectId = study.Manifest.ProjectId, ProjectName = "P", RunId = Guid.NewGuid().ToString("D"),
            StepSeconds = 1, DurationSeconds = 10, SampleIntervalSeconds = 5,
            Units = { new ResultUnit { Id = UnitId, Name = "Mill 1", ModelKey = "Mill", Width = 110, Height = 65 } },
            Variables = { new ResultVariable { Id = UnitId + "/power", OwnerId = UnitId, Name = "Power", Unit = "kW", Kind = "Output" } }
        };

        string WriteArchive(ResultManifest manifest)
        {
            string path = Path.Combine(dir, "run.result");
            using (var writer = new ResultArchiveWriter(path, manifest))
            {
                // Samples at 0, 5 and 10 s hold 2t, that is "0", "10" and "20". All three are
                // whole numbers, so the current culture's decimal separator never appears.
                foreach (var t in new[] { 0.0, 5, 10 }) writer.AddSample(new ResultSample { TimeSeconds = t, Values = new[] { (t * 2).ToString() } });
                writer.Complete();
            }
            return path;
        }

        [Fact]
        public void ResultArchiveRoundTrips()
        {
            string path = WriteArchive(Manifest(Study()));
            using (var reader = new ResultArchiveReader(path))
            {
                Assert.Equal(3, reader.Manifest.SampleCount);
                // The single variable takes a different value at every sample, and the archive
                // reports its pattern as "Changed".
                Assert.Equal("Changed", reader.Manifest.Variables[0].SamplePattern);
                // Sample 1 is t = 5, so its value is "10". Sample 2 is t = 10, giving "20" and
                // time 10.
                Assert.Equal(new[] { "10" }, reader.ReadSample(1).Values);
                Assert.Equal("20", reader.ReadValue(2, 0, out double time));
                Assert.Equal(10, time);
                // 7.5 s falls between samples 1 (5 s) and 2 (10 s), so the last sample at or
                // before it is 1.
                Assert.Equal(1, reader.FindSampleAtOrBefore(7.5));
                reader.ValidateAllBlocks();
            }
        }

        [Fact]
        public void ArchiveWithUnexpectedEntryIsRefused()
        {
            string path = WriteArchive(Manifest(Study()));
            // Adding one empty entry in update mode is enough for the reader to refuse the whole
            // archive.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) zip.CreateEntry("extra.txt");
            Assert.Throws<InvalidDataException>(() => new ResultArchiveReader(path));
        }

        [Fact]
        public void TimesThatDoNotIncreaseAreRefused()
        {
            using (var writer = new ResultArchiveWriter(Path.Combine(dir, "bad.result"), Manifest(Study())))
            {
                writer.AddSample(new ResultSample { TimeSeconds = 0, Values = new[] { "1" } });
                writer.AddSample(new ResultSample { TimeSeconds = 5, Values = new[] { "1" } });
                // A time equal to the previous one is refused, so times must strictly increase.
                Assert.Throws<InvalidDataException>(() => writer.AddSample(new ResultSample { TimeSeconds = 5, Values = new[] { "1" } }));
            }
            // The writer was disposed without Complete, and no file is left behind in the
            // directory.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void StudyPackageRoundTrips()
        {
            var study = Study();
            string path = Path.Combine(dir, "study.zip");
            StudyPackageIO.Write(path, study);
            var read = StudyPackageIO.Read(path);
            Assert.Equal(study.Manifest.ProjectId, read.Manifest.ProjectId);
            Assert.Equal("Mill 1", (string)read.StructuredProject.Root.Element("Flowsheet").Element("Units").Element("StructuredUnitData").Element("FlowsheetLabel"));
        }

        [Fact]
        public void DsfProjectRoundTripsPlainAndPackaged()
        {
            var study = Study();
            // A non-default step of 1800 s shows that the manifest survives both the plain and the
            // packaged DSF form.
            study.Manifest.StepSeconds = 1800;
            string plain = Path.Combine(dir, "plain.dsf"), packaged = Path.Combine(dir, "packaged.dsf");
            DsfProjectIO.Write(plain, study);
            DsfProjectIO.WritePackaged(packaged, study);
            foreach (var path in new[] { plain, packaged })
            {
                var read = DsfProjectIO.Read(path);
                Assert.Equal(1800, read.Manifest.StepSeconds);
                Assert.Equal("P", (string)read.StructuredProject.Root.Element("ProjectName"));
            }
        }

        [Fact]
        public void DpsProjectPackageIsRead()
        {
            string path = Path.Combine(dir, "project.dps");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The package manifest names the nested flowsheet and rules archives. The rules
                // archive's script meta file holds "enabled", which the reader turns into
                // Rules/ScriptEnabled = "true" in the project.
                Entry(zip, "manifest.txt", Encoding.UTF8.GetBytes("FENTEVIK Project Package\nVersion=1\nFlowsheet=flow.zip\nRules=rules.zip\n"));
                Entry(zip, "flow.zip", Zip("_structuredProject.xml", Encoding.UTF8.GetBytes(Study().StructuredProject.ToString())));
                Entry(zip, "rules.zip", Zip("_fentevikScriptMetaFile", Encoding.UTF8.GetBytes("enabled")));
            }
            var read = DpsProjectIO.Read(path);
            Assert.Equal("true", (string)read.StructuredProject.Root.Element("Rules").Element("ScriptEnabled"));
            Assert.Equal("P", (string)read.StructuredProject.Root.Element("ProjectName"));
        }

        /// <summary>
        /// The entry stream is disposed before returning, so the next entry can be created on the
        /// same archive.
        /// </summary>
        static void Entry(ZipArchive zip, string name, byte[] bytes) { using (var s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length); }
        static byte[] Zip(string name, byte[] bytes)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal
            // writes the central directory, so ToArray afterwards returns a complete zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) Entry(zip, name, bytes);
            return ms.ToArray();
        }

        [Fact]
        public void ProcessingPolicySavesReadsAndPicksUser()
        {
            string path = Path.Combine(dir, "policy.json");
            var policy = new ProcessingPolicy();
            policy.Users["42"] = new ProcessingLimits { MaxSteps = 7 };
            policy.Save(path);
            var read = ProcessingPolicy.Read(path);
            // User "42" gets its own limit of 7. User "43" has no entry and receives 10000 from
            // the read policy.
            Assert.Equal(7, read.ForUser("42").MaxSteps);
            Assert.Equal(10000, read.ForUser("43").MaxSteps);
            policy.Users["name"] = new ProcessingLimits();
            // A user key of "name" makes Save throw, while "42" was accepted.
            Assert.Throws<InvalidDataException>(() => policy.Save(path));
        }

        [Fact]
        public void ResultIsValidatedAgainstItsStudy()
        {
            var study = Study();
            var result = Manifest(study);
            StudyResultValidation.Validate(study, result);
            result.Units[0].Name = "Other";
            // Renaming the result's unit away from the study's label "Mill 1" makes validation
            // fail.
            Assert.Throws<InvalidDataException>(() => StudyResultValidation.Validate(study, result));
        }

        [Fact]
        public void ProvenanceComparesTheStudyHash()
        {
            // A hash of 'a' repeated 64 times matches 'A' repeated 64 times, so the comparison
            // ignores case. A different hash is refused.
            var result = new ResultManifest { SourceStudySha256 = new string('a', 64) };
            ResultProvenance.Validate(result, new string('A', 64));
            Assert.Throws<InvalidDataException>(() => ResultProvenance.Validate(result, new string('b', 64)));
            // A manifest with no study hash is refused when required is true.
            Assert.Throws<InvalidDataException>(() => ResultProvenance.Validate(new ResultManifest(), new string('b', 64), required: true));
        }
    }
}
