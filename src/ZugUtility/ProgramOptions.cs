using System;
using System.Collections;

namespace ZugUtility
{
    /// <summary>
    /// Option table parsed from "key=value" arguments. Bare arguments are stored as "true",
    /// lowercased as keys are.
    /// </summary>
    internal class ProgramOptions
    {
        /// <summary>
        /// Holds quote characters for trimming option values.
        /// </summary>
        private static char[] _trim_chars = { '\"', '\'' };
        /// <summary>
        /// Static, so each Parse call replaces the options seen by every instance.
        /// </summary>
        private static Hashtable _opts;

        public bool IsSet(string opt)
        {
            // Lowercases the lookup, as Parse lowercases every key, so "-H" matches "-h".
            return _opts.Contains(opt.ToLower());
        }


        //Get a specific option that needs a string as a value
        public string GetString(string option, string defaultValue)
        {
            if (IsSet(option.ToLower()))
            {
                string temp = (string)_opts[option.ToLower()];
                if (!string.IsNullOrEmpty(temp))
                {
                    return temp;
                }
                else
                {
                    return defaultValue;
                }
            }
            else
            {
                return defaultValue;
            }
        }

        public bool IsHelpRequested()
        {
            return
                IsSet("help") ||
                IsSet("-help") ||
                IsSet("--help") ||
                IsSet("-h") ||
                IsSet("--h") ||
                IsSet("?") ||
                IsSet("-?") ||
                IsSet("/?");
        }

        public static ProgramOptions Parse(string[] args)
        {
            Hashtable opts = new Hashtable();
            foreach (var argument in args)
            {
                var split = argument.IndexOf('=');
                if (split == -1)
                {
                    opts[argument.ToLower()] = "true";
                }
                else
                {
                    // Only the key is lowercased; the value keeps its case and everything after
                    // the first '='.
                    opts[argument.Substring(0, split).ToLower()] = argument.Substring(split + 1);
                }
            }

            return new ProgramOptions(opts);
        }

        private ProgramOptions(Hashtable opts)
        {
            _opts = opts;
        }
    }
}
