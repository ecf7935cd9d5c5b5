// Stand-in for the EVRETIXServices client library (outside code that can't be had here):
// only the members that the managers call. See README.md.
using System.Collections;
using System.Collections.Generic;

namespace EVRETIXServices
{
    /// <summary>
    /// The service's answer in its plainest text form: a line without '=' starts a statement of
    /// that name, and each "name=value" line below it is one of its parameters.
    /// </summary>
    public class ZCL
    {
        private readonly List<Statement> _statements = new List<Statement>();

        internal ZCL(string text)
        {
            Statement current = null;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    current = new Statement(line);
                    _statements.Add(current);
                }
                else if (current != null)
                {
                    current.ParametersKeyedByName[line.Substring(0, equals)] = line.Substring(equals + 1);
                }
            }
        }

        /// <summary>
        /// Returns null when no statement has that name.
        /// </summary>
        public Statement LookUpStatementForName(string name)
        {
            return _statements.Find(statement => statement.Name == name);
        }

        public class Statement
        {
            internal Statement(string name)
            {
                Name = name;
                ParametersKeyedByName = new Hashtable();
            }

            internal string Name { get; private set; }

            /// <summary>
            /// A Hashtable, so a name that is not there gives null.
            /// </summary>
            public Hashtable ParametersKeyedByName { get; private set; }
        }
    }
}
