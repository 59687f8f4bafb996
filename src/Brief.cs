using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Pelnozo.Studio {
    /// <summary>
    /// A project brief file: an .exbrief holds the fields as JSON; a text outline holds header
    /// lines, a blank line, then the objective as written.
    /// </summary>
    public sealed class Brief {
        /// <summary>Legacy discipline labels, in the order of the job type ids in Workspace.ImportPath.</summary>
        public static readonly string[] Choices = { "Engineering project", "Website", "Animation", "User flow", "App development", "Other" };
        /// <summary>Legacy timing labels; the first means no particular timing.</summary>
        public static readonly string[] Timing = { "Flexible" };
        static readonly string[] Headers = { "Project: ", "Type of work: ", "Job type: ", "Product: ", "Timing: " };

        public int version { get; set; }
        public string project { get; set; }
        public string objective { get; set; }
        public string discipline { get; set; }
        public string jobType { get; set; }
        public string productId { get; set; }
        public string timeline { get; set; }

        public static Brief Load(string path) {
            string text = File.ReadAllText(path);
            if (text.StartsWith("{", StringComparison.Ordinal)) {
                // Whatever the serializer refuses (bad JSON, a value of the wrong type) is no brief.
                try { return new JavaScriptSerializer().Deserialize<Brief>(text); }
                catch (Exception) { throw NotBrief(); }
            }
            var values = new string[Headers.Length];
            var reader = new StringReader(text);
            string line;
            while ((line = reader.ReadLine()) != null && line.Length > 0) {
                int header = Array.FindIndex(Headers, h => line.StartsWith(h, StringComparison.Ordinal));
                if (header < 0) throw NotBrief();
                values[header] = line.Substring(Headers[header].Length);
            }
            // The blank line that ends the header is required.
            if (line == null) throw NotBrief();
            return new Brief { project = values[0], discipline = values[1], jobType = values[2], productId = values[3],
                timeline = values[4], objective = reader.ReadToEnd() };
        }
        static InvalidDataException NotBrief() {
            return new InvalidDataException("This file is not a Pelnozo project brief.");
        }

        public void Write(string path, bool outline) {
            if (!outline) { File.WriteAllText(path, new JavaScriptSerializer().Serialize(this)); return; }
            string[] values = { project, discipline, jobType, productId, timeline };
            var text = new StringBuilder();
            for (int i = 0; i < Headers.Length; i++)
                if (!string.IsNullOrEmpty(values[i])) text.Append(Headers[i]).Append(values[i]).Append("\r\n");
            File.WriteAllText(path, text.Append("\r\n").Append(objective).ToString());
        }
    }
}
