/*
 * Turns command-line tokens into a table of upper-cased switches and their values. Callers read
 * the table back through the indexer, which gives null when a switch is absent, and check it
 * against an allowed list. Parse clears earlier results.
 */
using System.Collections.Generic;

public class Arguments {
    Dictionary<string, string> Parameters;

    public Arguments() {
        Parameters = new Dictionary<string, string>();
    }

    public string this[string key] {
        get {
            if (!Parameters.ContainsKey(key)) {
                return null;
            }
            return Parameters[key];
        }
        set {
            if (Parameters.ContainsKey(key)) {
                Parameters[key] = value;
                return;
            }
            Parameters.Add(key, value);
        }
    }

    public int Parse(params string[] args) {
        string key = string.Empty;
        Parameters.Clear();
        foreach (string arg in args) {
            // A token starting with '/' is always a switch, but one starting with '-' is a switch
            // only without a comma, so "-1,2" is a value. A later value replaces an earlier one:
            // "/out a b" leaves OUT = "b".
            if (0 < arg.Length && (arg[0] == '/' || arg[0] == '-' && !arg.Contains(","))) {
                key = arg.Substring(1).ToUpper();
                this[key] = string.Empty;
            } else {
                this[key] = arg;
            }
        }
        return Parameters.Count;
    }

    public bool AllowKeys(params string[] Allows) {
        foreach (string prm in Parameters.Keys) {
            if (System.Array.IndexOf(Allows, prm) < 0) {
                return false;
            }
        }
        return true;
    }
}
