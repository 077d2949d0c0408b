// Stand-in for the separate sync application "PluralEyes 4.exe", which is not rebuilt. It takes
// the .p4p path, lines every clip group up at the earliest absoluteStart of all groups (as if
// every recording had started together), marks each group synced and writes the file back in
// place, leaving every other field as it was.
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluralEyes4
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                System.Console.Error.WriteLine("usage: \"PluralEyes 4.exe\" PROJECT.p4p");
                return 2;
            }
            var project = JObject.Parse(File.ReadAllText(args[0]));
            var groups = ((JArray)project["clipGroups"]).Cast<JObject>().ToList();
            var earliest = groups
                .Select(group => group["absoluteStart"] as JObject)
                .Where(start => start != null)
                .OrderBy(start => (double)start["value"] / (double)start["timescale"])
                .FirstOrDefault();
            foreach (var group in groups)
            {
                if (earliest != null)
                    group["absoluteStart"] = earliest.DeepClone();
                group["syncState"] = "synced";
            }
            File.WriteAllText(args[0], project.ToString(Formatting.Indented));
            return 0;
        }
    }
}
