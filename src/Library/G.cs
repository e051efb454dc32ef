using System;
using System.Collections.Generic;
using System.IO;

namespace Library
{
    /// <summary>
    /// A named log that appends to one file, and the helpers Program.cs starts with.
    /// </summary>
    public class G
    {
        private String name;
        private String file;

        /// <summary>
        /// Reads name=value arguments against a table of name, flag ("m" mandatory, "o" optional),
        /// default value and help text. A bad or missing parameter sets the key "error".
        /// </summary>
        public static Dictionary<String, String> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<String, String> c = new Dictionary<String, String>();
            HashSet<String> given = new HashSet<String>();
            String error = null;

            for (int i = 0; i < parameters.GetLength(0); i++) c[parameters[i, 0]] = parameters[i, 2];

            foreach (String arg in args)
            {
                int eq = arg.IndexOf('=');
                String name = eq < 0 ? arg : arg.Substring(0, eq);
                if (eq < 0 || !c.ContainsKey(name))
                {
                    if (error == null) error = "Invalid parameter " + arg;
                    continue;
                }
                c[name] = arg.Substring(eq + 1);
                given.Add(name);
            }

            for (int i = 0; i < parameters.GetLength(0) && error == null; i++)
            {
                if (parameters[i, 1] == "m" && !given.Contains(parameters[i, 0]))
                    error = "Missing parameter " + parameters[i, 0] + " (" + parameters[i, 3] + ")";
            }

            if (error != null) c["error"] = error;
            return c;
        }

        /// <summary>
        /// The folder that holds the running program.
        /// </summary>
        public static String getExecutablePath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// A log called name that appends to fileName in the folder path; '\' separates folders
        /// here as on Windows, so ".\" is the current folder.
        /// </summary>
        public G(String name, String fileName, String path)
        {
            this.name = name;
            file = Path.Combine(path.Replace('\\', Path.DirectorySeparatorChar), fileName);
        }

        public void WriteLog(String text)
        {
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + name + " " + text + Environment.NewLine);
        }

        /// <summary>
        /// Writes every parameter to the log as name=value, the password's value hidden.
        /// </summary>
        public void write_header(String password, Dictionary<String, String> parameters)
        {
            foreach (KeyValuePair<String, String> p in parameters)
                WriteLog(p.Key + "=" + (p.Value == password && password != "" ? "********" : p.Value));
        }
    }
}
