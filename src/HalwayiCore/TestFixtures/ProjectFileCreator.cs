/*
 * Writes a ProjectInfo as the XML test fixture file.
 */
using System.Linq;
using System.Xml.Linq;
using SystemWrapper.IO;

namespace HalwayiCore.TestFixtures
{
    /// <summary>
    /// Writes a ProjectInfo as an XML fixture file. The Name attribute and the ToolPaths, Variants,
    /// Platforms and Targets children are always written; a null name or list becomes an empty
    /// string or an empty element, so a partly filled ProjectInfo still writes without throwing.
    /// </summary>
    public class ProjectFileCreator
    {
        private readonly FileWrap _file;

        public ProjectFileCreator(FileWrap file)
        {
            _file = file;
        }

        public void CreateProjectFile(string file_name, ProjectInfo info)
        {
            // Each target becomes a Target element with nine attributes. A null string gives "",
            // and the three int values are written as decimal numbers.
            XElement project = new XElement("Project", new XAttribute("Name", info.Name ?? ""),
                list("ToolPaths", "Path", info.PossibleToolPaths),
                list("Variants", "Variant", info.Variants),
                list("Platforms", "Platform", info.Platforms),
                new XElement("Targets", (info.Targets ?? new TargetInfo[0]).Select(t =>
                    new XElement("Target",
                        new XAttribute("Name", t.Name ?? ""),
                        new XAttribute("Variant", t.Variant ?? ""),
                        new XAttribute("Platform", t.Platform ?? ""),
                        new XAttribute("CPU", t.CPU ?? ""),
                        new XAttribute("CPUMake", t.CPUMake ?? ""),
                        new XAttribute("TestsRootPath", t.TestsRootPath ?? ""),
                        new XAttribute("Frequency", t.Frequency),
                        new XAttribute("GhostTimeoutPeriod", t.GhostTimeoutPeriod),
                        new XAttribute("SimulatorTimeoutPeriod", t.SimulatorTimeoutPeriod)))));

            // XElement.ToString gives indented XML with no XML declaration, and WriteAllText
            // replaces any file already there.
            _file.WriteAllText(file_name, project.ToString());
        }

        /// <summary>
        /// Makes an element named name with one entry child per value, in array order; a null array
        /// gives an empty element such as &lt;Variants /&gt;.
        /// </summary>
        private static XElement list(string name, string entry, string[] values)
        {
            return new XElement(name, (values ?? new string[0]).Select(v => new XElement(entry, v)));
        }
    }
}
