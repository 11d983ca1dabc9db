/*
 * Turns a command line into one service call and an exit code. Run parses the leading arguments
 * with a FlagSet that defines no flags and takes the first positional argument as the command. It
 * hands the remaining arguments to a per-command handler. Each handler builds its own FlagSet,
 * registers setter callbacks that write into its locals, parses, then blocks on the shared
 * CreditsService call with GetAwaiter().GetResult(). Errors travel back as exceptions:
 * HelpRequested prints the usage text, CliException and ApiException become messages on stderr,
 * and any other exception leaves Run uncaught.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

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
        /// <summary>
        /// Ordinal keys make flag names case-sensitive, and registering a name twice replaces the
        /// earlier definition.
        /// </summary>
        readonly Dictionary<string, Def> _defs = new Dictionary<string, Def>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the arguments left after the first non-flag or after a bare "--". Parsing stops
        /// there, so flags written after a positional argument land here as plain text.
        /// </summary>
        public List<string> Rest { get; } = new List<string>();

        // Thrown for an undefined -h / -help flag; not an error.
        public sealed class HelpRequested : Exception { }

        /// <summary>
        /// A bare -flag reaches Apply with null and means true. With -flag=value, only 1, t, T or
        /// any casing of true give true, and every other value gives false rather than an error. A
        /// bool never takes the next argument, so "-remove false" leaves "false" as a positional
        /// argument.
        /// </summary>
        public void Bool(string name, Action<bool> set) {
            _defs[name] = new Def { Name = name, IsBool = true,
                Apply = v => set(v == null || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || v == "t" || v == "T" || v == "TRUE") };
        }
        public void String(string name, Action<string> set) {
            _defs[name] = new Def { Name = name, Apply = v => set(v ?? "") };
        }
        /// <summary>
        /// Accepts only an optional sign and digits in invariant culture, so "+5" and "-3" parse,
        /// while " 5" or "1,000" raise a CliException naming the flag.
        /// </summary>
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
                // Stops at the first argument that is not a flag, such as a command name. A lone
                // "-" also counts as positional because it is shorter than two characters.
                if (a.Length < 2 || a[0] != '-') break;
                int start = a[1] == '-' ? 2 : 1; // accept both -flag and --flag
                // A bare "--" is consumed and ends flag parsing, so "-- -x" leaves "-x" as a
                // positional argument.
                if (a.Length == start) { i++; break; }
                string name = a.Substring(start);
                // Rejects names like "---x" and "-=x", so a name always starts with a real
                // character.
                if (name.StartsWith("-", StringComparison.Ordinal) || name.StartsWith("=", StringComparison.Ordinal))
                    throw new CliException("bad flag syntax: " + a);
                i++;
                string value = null;
                int eq = name.IndexOf('=');
                bool sawEq = false;
                // eq is above zero here because a leading '=' was rejected above; "-model=a=b"
                // gives name "model" and value "a=b".
                if (eq > 0) { value = name.Substring(eq + 1); name = name.Substring(0, eq); sawEq = true; }
                Def def;
                if (!_defs.TryGetValue(name, out def)) {
                    // Help is recognised only when h and help are not defined, so a FlagSet that
                    // defines them gets their values instead.
                    if (name == "h" || name == "help") throw new HelpRequested();
                    throw new CliException("flag provided but not defined: -" + name);
                }
                if (def.IsBool) {
                    def.Apply(sawEq ? value : null);
                } else {
                    // A non-bool flag without "=" takes the next argument whatever it looks like,
                    // so "-system -x" sets system to "-x".
                    if (!sawEq) {
                        if (i >= args.Count) throw new CliException("flag needs an argument: -" + name);
                        value = args[i++];
                    }
                    def.Apply(value);
                }
            }
            for (; i < args.Count; i++) Rest.Add(args[i]);
        }
    }

    // The command-line mode: openRouterGUI <command> [flags] [args], over the
    // same CreditsService as the GUI. Run returns the exit code: 0 done,
    // 1 a failure of the service, 2 a misuse.
    sealed class Cli {
        readonly CreditsService _svc = CreditsService.CreateDefault();

        const string Usage =
@"Usage: openRouterGUI <command> [flags] [args]

Commands:
  balance                    remaining balance and usage
  models                     the model catalogue, favourites first (clears the NEW marks)
  new-models                 names of models added since the last check
  favorite [-remove] MODEL_ID
                             mark a model as favourite, or unmark it
  chat -model ID [-system TEXT] [-temperature T] MESSAGE...
                             send one message and print the reply
  key [-api KEY] [-management KEY]
                             show the keys, or save them (-management """" clears it)
  version                    print the program's name and version
  help                       print this help

Without arguments the tray app starts.
--identify prints the program's identity as one JSON line.
";

        public int Run(string[] args, TextWriter stdout, TextWriter stderr) {
            try {
                var top = new FlagSet();
                top.Parse(args);
                // The top-level set defines no flags, so before the command only -h, -help, --help
                // and a "--" terminator are accepted. No command, or the word help, prints the
                // usage.
                if (top.Rest.Count == 0 || top.Rest[0] == "help") throw new FlagSet.HelpRequested();
                string command = top.Rest[0];
                var rest = top.Rest.Skip(1).ToList();
                switch (command) {
                    case "balance": return Balance(rest, stdout, stderr);
                    case "models": return Models(rest, stdout);
                    case "new-models": return NewModels(rest, stdout);
                    case "favorite": return Favorite(rest, stdout);
                    case "chat": return Chat(rest, stdout);
                    case "key": return Key(rest, stdout);
                    case "version":
                        NoArgs(new FlagSet(), rest, command);
                        stdout.WriteLine(AppInfo.ProgramLine);
                        return 0;
                    default: throw new CliException("unknown command \"" + command + "\"");
                }
            } catch (FlagSet.HelpRequested) {
                stdout.Write(Usage);
                return 0;
            } catch (CliException e) {
                stderr.WriteLine("openRouterGUI: " + e.Message);
                stderr.WriteLine("Run 'openRouterGUI -h' for usage.");
                return 2;
            } catch (ApiException e) {
                stderr.WriteLine("openRouterGUI: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// With an empty FlagSet, any flag except -h or -help is a misuse. So "balance -h" prints
        /// the usage with exit 0, and "balance x" exits 2.
        /// </summary>
        static void NoArgs(FlagSet fs, List<string> args, string command) {
            fs.Parse(args);
            if (fs.Rest.Count > 0) throw new CliException(command + " takes no arguments");
        }

        int Balance(List<string> args, TextWriter stdout, TextWriter stderr) {
            NoArgs(new FlagSet(), args, "balance");
            // A refresh failure reported in snap.Error is written to stderr and exits 1, like an
            // ApiException caught in Run.
            BalanceSnapshot snap = _svc.RefreshBalanceAsync().GetAwaiter().GetResult();
            if (snap.Error.Length > 0) {
                stderr.WriteLine("openRouterGUI: " + snap.Error);
                return 1;
            }
            string remaining = snap.Remaining.HasValue ? Format.Dollars2(snap.Remaining.Value) : "--";
            // The GUI's note for an unknown balance, unless the Management key's own error replaces it.
            if (!snap.Remaining.HasValue && !snap.HasManagementKey && !snap.ManagementError)
                remaining += "  (no limit set on the key; add a Management key for the exact balance)";
            stdout.WriteLine("Remaining balance  " + remaining);
            stdout.WriteLine("Today              " + Format.Money(snap.UsageDaily));
            stdout.WriteLine("Last 7 days        " + Format.Money(snap.UsageWeekly));
            stdout.WriteLine("This month         " + Format.Money(snap.UsageMonthly));
            stdout.WriteLine("Total used         " + Format.Money(snap.UsageTotal));
            if (snap.ManagementError) stdout.WriteLine("Management key invalid - balance unavailable");
            return 0;
        }

        int Models(List<string> args, TextWriter stdout) {
            NoArgs(new FlagSet(), args, "models");
            List<ModelRow> rows = _svc.ListModelsAsync().GetAwaiter().GetResult();
            // DefaultIfEmpty keeps Max from throwing on an empty list. The widths are the longest
            // id and name, so every column lines up.
            int idWidth = rows.Select(r => r.Id.Length).DefaultIfEmpty(0).Max();
            int nameWidth = rows.Select(r => r.Name.Length).DefaultIfEmpty(0).Max();
            foreach (ModelRow r in rows) {
                // The favourite marker and its two-space alternative have the same width, so the
                // ids stay aligned.
                string line = (r.Favorite ? "* " : "  ") + r.Id.PadRight(idWidth) + "  " + r.Name.PadRight(nameWidth)
                    + "  " + Format.ContextLabel(r.ContextLength).PadLeft(5)
                    + "  " + Format.PriceLabel(r.InputPrice).PadLeft(9)
                    + "  " + Format.PriceLabel(r.OutputPrice).PadLeft(9)
                    + (r.IsNew ? "  NEW" : "");
                // TrimEnd strips the padding left when the last columns are blank and no NEW mark
                // follows.
                stdout.WriteLine(line.TrimEnd());
            }
            return 0;
        }

        int NewModels(List<string> args, TextWriter stdout) {
            NoArgs(new FlagSet(), args, "new-models");
            foreach (string name in _svc.CheckNewModelsAsync().GetAwaiter().GetResult())
                stdout.WriteLine(name);
            return 0;
        }

        int Favorite(List<string> args, TextWriter stdout) {
            bool remove = false;
            var fs = new FlagSet();
            // "-remove=false" adds the model, the same as giving no flag at all.
            fs.Bool("remove", v => remove = v);
            fs.Parse(args);
            // The flag must come before the id: "favorite ID -remove" leaves two positional
            // arguments and fails.
            if (fs.Rest.Count != 1) throw new CliException("favorite needs exactly one MODEL_ID");
            _svc.SetFavorite(fs.Rest[0], !remove);
            stdout.WriteLine((remove ? "removed from favorites: " : "added to favorites: ") + fs.Rest[0]);
            return 0;
        }

        int Chat(List<string> args, TextWriter stdout) {
            // temperature stays a string so that null can mean "flag not given", and the value is
            // parsed only when present.
            string model = "", system = "", temperature = null;
            var fs = new FlagSet();
            fs.String("model", v => model = v);
            fs.String("system", v => system = v);
            fs.String("temperature", v => temperature = v);
            fs.Parse(args);
            // Stays null when -temperature is absent, so "not given" reaches SendChatAsync as null
            // rather than as a number.
            double? temp = null;
            if (temperature != null) {
                if (!Format.TryParseDouble(temperature, out double t))
                    throw new CliException("invalid value \"" + temperature + "\" for flag -temperature: parse error");
                temp = t;
            }
            // All positional words become one user message joined by single spaces, e.g. "hi
            // there" from two arguments. With none, the message is empty.
            var messages = new List<ChatMessage> { new ChatMessage("user", string.Join(" ", fs.Rest)) };
            string reply = _svc.SendChatAsync(model, messages, system, temp).GetAwaiter().GetResult();
            stdout.WriteLine(reply);
            return 0;
        }

        int Key(List<string> args, TextWriter stdout) {
            // Null means the flag was not given, which differs from an explicitly empty value.
            string api = null, management = null;
            var fs = new FlagSet();
            fs.String("api", v => api = v);
            fs.String("management", v => management = v);
            NoArgs(fs, args, "key");
            if (api != null) {
                // A blank -api is refused, whereas an empty -management is passed to
                // SaveManagementKey, which the usage text describes as clearing it.
                if (api.Trim().Length == 0) throw new CliException("-api needs a key");
                _svc.SaveApiKey(api);
            }
            if (management != null) _svc.SaveManagementKey(management);
            // Status is read after any saves, so the printed keys include changes made by this
            // call.
            KeyStatusInfo info = _svc.KeyStatus();
            stdout.WriteLine("API key         " + (info.HasApiKey ? info.ApiHint + " (" + info.ApiSource + ")" : "not set"));
            stdout.WriteLine("Management key  " + (info.HasManagement ? info.ManagementHint + " (" + info.ManagementSource + ")" : "not set"));
            return 0;
        }
    }
}
