// Stand-in for the maker's argument handler (DLArgumentHandler): splits "/Name:Value" switches into a
// key/value list and appends the arguments held in a plain XML configuration file. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GalteZa.Common
{
    public class DLArgumentHandler
    {
        public DLArgumentHandler(string[] args)
        {
            Args = args ?? new string[0];
        }

        public string[] Args { get; set; }

        public string ArgumentEq { get; set; } = ":";

        public string ArgumentSwitch { get; set; } = "/";

        public bool LowerCaseArgs { get; set; }

        public DLProjectWrapper PW { get; set; }

        /// <summary>
        /// The switch is stripped and the rest split at the first ArgumentEq only, so values keep their
        /// own ':' (paths, connection strings); a switch with no value gives a null value.
        /// </summary>
        public List<KeyValuePair<string, object>> ToKeyValueList()
        {
            var list = new List<KeyValuePair<string, object>>();
            foreach (var arg in Args)
            {
                var text = arg.StartsWith(ArgumentSwitch) ? arg.Substring(ArgumentSwitch.Length) : arg;
                var eq = text.IndexOf(ArgumentEq, StringComparison.Ordinal);
                list.Add(eq < 0
                    ? new KeyValuePair<string, object>(text, null)
                    : new KeyValuePair<string, object>(text.Substring(0, eq), text.Substring(eq + ArgumentEq.Length)));
            }

            return list;
        }

        public string GetXmlConfigFileFromArgs()
        {
            var configSwitch = ArgumentSwitch + "ConfigFile" + ArgumentEq;
            foreach (var arg in Args)
            {
                var index = arg.IndexOf(configSwitch, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    return arg.Substring(index + configSwitch.Length);
                }
            }

            return null;
        }

        /// <summary>
        /// Appends one "/Name:Value" argument for each element under the root of the XML file; an empty
        /// element gives a switch with no value. Throws when the file can't be read.
        /// </summary>
        public void AddArgsFromXmlFile(string path)
        {
            var added = new List<string>();
            foreach (var element in XDocument.Load(path, LoadOptions.PreserveWhitespace).Root.Elements())
            {
                var name = LowerCaseArgs ? element.Name.LocalName.ToLower() : element.Name.LocalName;
                added.Add(element.IsEmpty ? ArgumentSwitch + name : ArgumentSwitch + name + ArgumentEq + element.Value);
                PW?.WriteDebug("Argument from " + path + ": " + name, "Args");
            }

            Args = Args.Concat(added).ToArray();
        }
    }
}
