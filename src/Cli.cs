using System;
using System.Collections.Generic;
using System.Globalization;

namespace OpenRouterGui {
    // A CLI misuse error.
    sealed class CliException : Exception {
        public CliException(string message) : base(message) { }
    }

    // A minimal Go-style flag parser: -flag, --flag and -flag=value.
    sealed class FlagSet {
        sealed class Def {
            public string Name = "";
            public bool IsBool;
            public Action<string> Apply = delegate { };
        }
        readonly Dictionary<string, Def> _defs = new Dictionary<string, Def>(StringComparer.Ordinal);
        public List<string> Rest { get; } = new List<string>();

        // Thrown for an undefined -h / -help flag; not an error.
        public sealed class HelpRequested : Exception { }

        public void Bool(string name, Action<bool> set) {
            _defs[name] = new Def { Name = name, IsBool = true,
                Apply = v => set(v == null || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || v == "t" || v == "T" || v == "TRUE") };
        }
        public void String(string name, Action<string> set) {
            _defs[name] = new Def { Name = name, Apply = v => set(v ?? "") };
        }
        public void Int(string name, Action<int> set) {
            _defs[name] = new Def { Name = name, Apply = v => {
                int n;
                if (!int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                    throw new CliException("invalid value \"" + v + "\" for flag -" + name + ": parse error");
                set(n);
            } };
        }

        public void Parse(IList<string> args) {
            int i = 0;
            while (i < args.Count) {
                string a = args[i];
                // Parsing stops at the first argument that is not a flag, including a lone "-";
                // that argument and everything after it go to Rest.
                if (a.Length < 2 || a[0] != '-') break;
                int start = a[1] == '-' ? 2 : 1; // accept both -flag and --flag
                // A bare "--" ends flag parsing and is itself consumed, not passed to Rest.
                if (a.Length == start) { i++; break; }
                string name = a.Substring(start);
                // Rejects forms such as "---x" or "-=x".
                if (name.StartsWith("-", StringComparison.Ordinal) || name.StartsWith("=", StringComparison.Ordinal))
                    throw new CliException("bad flag syntax: " + a);
                i++;
                string value = null;
                int eq = name.IndexOf('=');
                bool sawEq = false;
                // eq > 0 means a name before the "="; the value may be empty, as in "-x=".
                if (eq > 0) { value = name.Substring(eq + 1); name = name.Substring(0, eq); sawEq = true; }
                Def def;
                if (!_defs.TryGetValue(name, out def)) {
                    // -h and -help count as a help request only when not registered as flags
                    // themselves.
                    if (name == "h" || name == "help") throw new HelpRequested();
                    throw new CliException("flag provided but not defined: -" + name);
                }
                if (def.IsBool) {
                    // Boolean flags never consume the next argument; only the "-flag=value" form
                    // gives them a value.
                    def.Apply(sawEq ? value : null);
                } else {
                    if (!sawEq) {
                        // A string or int flag without "=" takes the next argument, even one
                        // starting with "-".
                        if (i >= args.Count) throw new CliException("flag needs an argument: -" + name);
                        value = args[i++];
                    }
                    def.Apply(value);
                }
            }
            for (; i < args.Count; i++) Rest.Add(args[i]);
        }
    }
}
