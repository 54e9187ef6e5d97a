using System;
using Newtonsoft.Json.Linq;

namespace EliteG19s.ConvertOptions
{
    /// <summary>
    /// The 4.2 step of the converter list. Nothing in the code records a setting that changed shape at
    /// 4.2.0.0; the 4.2 migrations run in <see cref="EliteG19sOptionsConverter424100"/>, so this step leaves
    /// the options as they are.
    /// </summary>
    public class EliteG19sOptionsConverter42 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter42(EliteG19sOptions options) : base(options, new Version(4, 2, 0, 0)) { }

        public override void Convert(JObject optionsJson)
        {
        }
    }
}
